namespace RallaRen.LongitudePreviewServices.CommonInterfaces
{
    /// <summary>The service's container of resolved providers, handed to helpers that initialize from it.</summary>
    public interface IUnityContainerLoader
    {
        void LoadContainer(string containerName);
    }
}
