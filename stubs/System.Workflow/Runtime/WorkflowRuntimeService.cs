// Stand-in for System.Workflow.Runtime.Hosting.WorkflowRuntimeService (.NET Framework's Workflow
// Foundation 3, which Mono lacks): the base class of services added to a workflow runtime. No code here
// hosts a workflow runtime, so the class carries none of the runtime's members.
namespace System.Workflow.Runtime.Hosting
{
    public abstract class WorkflowRuntimeService
    {
    }
}
