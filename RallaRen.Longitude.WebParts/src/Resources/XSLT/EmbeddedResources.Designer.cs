namespace RallaRen.Longitude.WebParts.Resources.XSLT {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed class XsltResourcesNamespaceLocator {
        
        private XsltResourcesNamespaceLocator() {
        }
    }
}
namespace RallaRen.Longitude.WebParts.Resources.Embedded {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed class EmbeddedResourcesNamespaceLocator {
        
        private EmbeddedResourcesNamespaceLocator() {
        }
    }
}
