using System;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.Runtime.Internal;

namespace Storage.Tests
{
    /// <summary>
    /// s3rver stores aws-chunked request bodies as they come, chunk signatures included, so the
    /// AWS clients made in these tests send plain signed bodies instead.
    /// </summary>
    internal class NoChunkEncoding : PipelineHandler, IRuntimePipelineCustomizer
    {
        private static readonly Lazy<bool> Registered = new Lazy<bool>(() =>
        {
            RuntimePipelineCustomizerRegistry.Instance.Register(new NoChunkEncoding());
            return true;
        });

        public static void Register() => _ = Registered.Value;

        public string UniqueName => nameof(NoChunkEncoding);

        public void Customize(Type type, RuntimePipeline pipeline) => pipeline.AddHandlerBefore<Signer>(new NoChunkEncoding());

        public override void InvokeSync(IExecutionContext executionContext)
        {
            executionContext.RequestContext.Request.UseChunkEncoding = false;
            base.InvokeSync(executionContext);
        }

        public override Task<T> InvokeAsync<T>(IExecutionContext executionContext)
        {
            executionContext.RequestContext.Request.UseChunkEncoding = false;
            return base.InvokeAsync<T>(executionContext);
        }
    }
}
