#pragma warning disable 1591

namespace UPService.UPOnLineComponents {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.erp.example/UP_OnLine")]
    public partial class TBHeaderInfo {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AuthToken;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.erp.example/UP_OnLine")]
    public partial class TBSoapFault {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message;
    }
    
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.erp.example/UP_OnLine", ConfigurationName="UPService.UPOnLineComponents.UP_OnLineComponents")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface UP_OnLineComponents {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.erp.example/UP_OnLine/UP_OnLineWeb_QueryView", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(TBSoapFault), Action="http://www.erp.example/UP_OnLine/TBSoapFault", Name="TBSoapFault")]
        UP_OnLineWeb_QueryViewOut UP_OnLineWeb_QueryView(UP_OnLineWeb_QueryViewIn request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://www.erp.example/UP_OnLine/UP_OnLineWeb_QueryView", ReplyAction="*")]
        System.IAsyncResult BeginUP_OnLineWeb_QueryView(UP_OnLineWeb_QueryViewIn request, System.AsyncCallback callback, object asyncState);
        
        UP_OnLineWeb_QueryViewOut EndUP_OnLineWeb_QueryView(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.erp.example/UP_OnLine/UP_OnLineWeb_QueryFunction", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(TBSoapFault), Action="http://www.erp.example/UP_OnLine/TBSoapFault", Name="TBSoapFault")]
        UP_OnLineWeb_QueryFunctionOut UP_OnLineWeb_QueryFunction(UP_OnLineWeb_QueryFunctionIn request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://www.erp.example/UP_OnLine/UP_OnLineWeb_QueryFunction", ReplyAction="*")]
        System.IAsyncResult BeginUP_OnLineWeb_QueryFunction(UP_OnLineWeb_QueryFunctionIn request, System.AsyncCallback callback, object asyncState);
        
        UP_OnLineWeb_QueryFunctionOut EndUP_OnLineWeb_QueryFunction(System.IAsyncResult result);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UP_OnLineWeb_QueryView", WrapperNamespace="http://www.erp.example/UP_OnLine", IsWrapped=true)]
    public partial class UP_OnLineWeb_QueryViewIn {
        
        [System.ServiceModel.MessageHeaderAttribute(Name="TBHeaderInfo", Namespace="http://www.erp.example/UP_OnLine")]
        public TBHeaderInfo HeaderInfo;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=0)]
        public string Code;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=1)]
        public string XmlData;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=2)]
        public string ErrorMessage;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UP_OnLineWeb_QueryViewResponse", WrapperNamespace="http://www.erp.example/UP_OnLine", IsWrapped=true)]
    public partial class UP_OnLineWeb_QueryViewOut {
        
        [System.ServiceModel.MessageHeaderAttribute(Name="TBHeaderInfo", Namespace="http://www.erp.example/UP_OnLine")]
        public TBHeaderInfo HeaderInfo;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=0)]
        public bool @return;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=1)]
        public string XmlData;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=2)]
        public string ErrorMessage;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UP_OnLineWeb_QueryFunction", WrapperNamespace="http://www.erp.example/UP_OnLine", IsWrapped=true)]
    public partial class UP_OnLineWeb_QueryFunctionIn {
        
        [System.ServiceModel.MessageHeaderAttribute(Name="TBHeaderInfo", Namespace="http://www.erp.example/UP_OnLine")]
        public TBHeaderInfo HeaderInfo;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=0)]
        public string Code;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=1)]
        public string XmlParameters;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=2)]
        public string XmlData;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=3)]
        public string ErrorMessage;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UP_OnLineWeb_QueryFunctionResponse", WrapperNamespace="http://www.erp.example/UP_OnLine", IsWrapped=true)]
    public partial class UP_OnLineWeb_QueryFunctionOut {
        
        [System.ServiceModel.MessageHeaderAttribute(Name="TBHeaderInfo", Namespace="http://www.erp.example/UP_OnLine")]
        public TBHeaderInfo HeaderInfo;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=0)]
        public bool @return;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=1)]
        public string XmlData;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.erp.example/UP_OnLine", Order=2)]
        public string ErrorMessage;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class UP_OnLineComponentsClient : System.ServiceModel.ClientBase<UP_OnLineComponents>, UP_OnLineComponents {
        
        public UP_OnLineComponentsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UP_OnLineWeb_QueryViewOut UP_OnLineComponents.UP_OnLineWeb_QueryView(UP_OnLineWeb_QueryViewIn request) {
            return base.Channel.UP_OnLineWeb_QueryView(request);
        }
        
        public bool UP_OnLineWeb_QueryView(ref TBHeaderInfo HeaderInfo, string Code, ref string XmlData, ref string ErrorMessage) {
            UP_OnLineWeb_QueryViewIn inValue = new UP_OnLineWeb_QueryViewIn();
            inValue.HeaderInfo = HeaderInfo;
            inValue.Code = Code;
            inValue.XmlData = XmlData;
            inValue.ErrorMessage = ErrorMessage;
            UP_OnLineWeb_QueryViewOut retVal = ((UP_OnLineComponents)(this)).UP_OnLineWeb_QueryView(inValue);
            HeaderInfo = retVal.HeaderInfo;
            XmlData = retVal.XmlData;
            ErrorMessage = retVal.ErrorMessage;
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UP_OnLineComponents.BeginUP_OnLineWeb_QueryView(UP_OnLineWeb_QueryViewIn request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUP_OnLineWeb_QueryView(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UP_OnLineWeb_QueryViewOut UP_OnLineComponents.EndUP_OnLineWeb_QueryView(System.IAsyncResult result) {
            return base.Channel.EndUP_OnLineWeb_QueryView(result);
        }
        
        public System.Threading.Tasks.Task<UP_OnLineWeb_QueryViewOut> UP_OnLineWeb_QueryViewAsync(UP_OnLineWeb_QueryViewIn request) {
            return System.Threading.Tasks.Task<UP_OnLineWeb_QueryViewOut>.Factory.FromAsync(((UP_OnLineComponents)(this)).BeginUP_OnLineWeb_QueryView, ((UP_OnLineComponents)(this)).EndUP_OnLineWeb_QueryView, request, null);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UP_OnLineWeb_QueryFunctionOut UP_OnLineComponents.UP_OnLineWeb_QueryFunction(UP_OnLineWeb_QueryFunctionIn request) {
            return base.Channel.UP_OnLineWeb_QueryFunction(request);
        }
        
        public bool UP_OnLineWeb_QueryFunction(ref TBHeaderInfo HeaderInfo, string Code, string XmlParameters, ref string XmlData, ref string ErrorMessage) {
            UP_OnLineWeb_QueryFunctionIn inValue = new UP_OnLineWeb_QueryFunctionIn();
            inValue.HeaderInfo = HeaderInfo;
            inValue.Code = Code;
            inValue.XmlParameters = XmlParameters;
            inValue.XmlData = XmlData;
            inValue.ErrorMessage = ErrorMessage;
            UP_OnLineWeb_QueryFunctionOut retVal = ((UP_OnLineComponents)(this)).UP_OnLineWeb_QueryFunction(inValue);
            HeaderInfo = retVal.HeaderInfo;
            XmlData = retVal.XmlData;
            ErrorMessage = retVal.ErrorMessage;
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UP_OnLineComponents.BeginUP_OnLineWeb_QueryFunction(UP_OnLineWeb_QueryFunctionIn request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUP_OnLineWeb_QueryFunction(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UP_OnLineWeb_QueryFunctionOut UP_OnLineComponents.EndUP_OnLineWeb_QueryFunction(System.IAsyncResult result) {
            return base.Channel.EndUP_OnLineWeb_QueryFunction(result);
        }
        
        public System.Threading.Tasks.Task<UP_OnLineWeb_QueryFunctionOut> UP_OnLineWeb_QueryFunctionAsync(UP_OnLineWeb_QueryFunctionIn request) {
            return System.Threading.Tasks.Task<UP_OnLineWeb_QueryFunctionOut>.Factory.FromAsync(((UP_OnLineComponents)(this)).BeginUP_OnLineWeb_QueryFunction, ((UP_OnLineComponents)(this)).EndUP_OnLineWeb_QueryFunction, request, null);
        }
    }
}

#pragma warning restore 1591
