namespace RallaRen.LongitudePreviewServices.PreviewService
{
    using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class PreviewGeneratorHelperServiceClient : System.ServiceModel.ClientBase<IPreviewGeneratorHelperService>, IPreviewGeneratorHelperService
    {
        public PreviewGeneratorHelperServiceClient() 
        {
        }

        public PreviewGeneratorHelperServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public PreviewGeneratorHelperServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public PreviewGeneratorHelperServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public PreviewGeneratorHelperServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        public PreviewPackageData DataForPreview(FileTransferRequest request)
        {
            return this.Channel.DataForPreview(request);
        }
    }
}
