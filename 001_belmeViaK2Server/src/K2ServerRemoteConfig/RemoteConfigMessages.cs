#pragma warning disable 1591

namespace _belmeVia.K2.Server.K2ServerRemoteConfig {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetTokenRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetToken", Namespace="http://www.belmevia.example/M4GOConfigurations/", Order=0)]
        public GetTokenRequestBody Body;
        
        public GetTokenRequest() {
        }
        
        public GetTokenRequest(GetTokenRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/")]
    public partial class GetTokenRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string Request;
        
        public GetTokenRequestBody() {
        }
        
        public GetTokenRequestBody(string Request) {
            this.Request = Request;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetTokenResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetTokenResponse", Namespace="http://www.belmevia.example/M4GOConfigurations/", Order=0)]
        public GetTokenResponseBody Body;
        
        public GetTokenResponse() {
        }
        
        public GetTokenResponse(GetTokenResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/")]
    public partial class GetTokenResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement GetTokenResult;
        
        public GetTokenResponseBody() {
        }
        
        public GetTokenResponseBody(System.Xml.Linq.XElement GetTokenResult) {
            this.GetTokenResult = GetTokenResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetConfigurationRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetConfiguration", Namespace="http://www.belmevia.example/M4GOConfigurations/", Order=0)]
        public GetConfigurationRequestBody Body;
        
        public GetConfigurationRequest() {
        }
        
        public GetConfigurationRequest(GetConfigurationRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/")]
    public partial class GetConfigurationRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string Request;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string Token;
        
        public GetConfigurationRequestBody() {
        }
        
        public GetConfigurationRequestBody(string Request, string Token) {
            this.Request = Request;
            this.Token = Token;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetConfigurationResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetConfigurationResponse", Namespace="http://www.belmevia.example/M4GOConfigurations/", Order=0)]
        public GetConfigurationResponseBody Body;
        
        public GetConfigurationResponse() {
        }
        
        public GetConfigurationResponse(GetConfigurationResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/")]
    public partial class GetConfigurationResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement GetConfigurationResult;
        
        public GetConfigurationResponseBody() {
        }
        
        public GetConfigurationResponseBody(System.Xml.Linq.XElement GetConfigurationResult) {
            this.GetConfigurationResult = GetConfigurationResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class UpdateConfigurationRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UpdateConfiguration", Namespace="http://www.belmevia.example/M4GOConfigurations/", Order=0)]
        public UpdateConfigurationRequestBody Body;
        
        public UpdateConfigurationRequest() {
        }
        
        public UpdateConfigurationRequest(UpdateConfigurationRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/")]
    public partial class UpdateConfigurationRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string Request;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string Token;
        
        public UpdateConfigurationRequestBody() {
        }
        
        public UpdateConfigurationRequestBody(string Request, string Token) {
            this.Request = Request;
            this.Token = Token;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class UpdateConfigurationResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UpdateConfigurationResponse", Namespace="http://www.belmevia.example/M4GOConfigurations/", Order=0)]
        public UpdateConfigurationResponseBody Body;
        
        public UpdateConfigurationResponse() {
        }
        
        public UpdateConfigurationResponse(UpdateConfigurationResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/")]
    public partial class UpdateConfigurationResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement UpdateConfigurationResult;
        
        public UpdateConfigurationResponseBody() {
        }
        
        public UpdateConfigurationResponseBody(System.Xml.Linq.XElement UpdateConfigurationResult) {
            this.UpdateConfigurationResult = UpdateConfigurationResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class VerifyConfigurationRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="VerifyConfiguration", Namespace="http://www.belmevia.example/M4GOConfigurations/", Order=0)]
        public VerifyConfigurationRequestBody Body;
        
        public VerifyConfigurationRequest() {
        }
        
        public VerifyConfigurationRequest(VerifyConfigurationRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/")]
    public partial class VerifyConfigurationRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string Request;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string Token;
        
        public VerifyConfigurationRequestBody() {
        }
        
        public VerifyConfigurationRequestBody(string Request, string Token) {
            this.Request = Request;
            this.Token = Token;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class VerifyConfigurationResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="VerifyConfigurationResponse", Namespace="http://www.belmevia.example/M4GOConfigurations/", Order=0)]
        public VerifyConfigurationResponseBody Body;
        
        public VerifyConfigurationResponse() {
        }
        
        public VerifyConfigurationResponse(VerifyConfigurationResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/")]
    public partial class VerifyConfigurationResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement VerifyConfigurationResult;
        
        public VerifyConfigurationResponseBody() {
        }
        
        public VerifyConfigurationResponseBody(System.Xml.Linq.XElement VerifyConfigurationResult) {
            this.VerifyConfigurationResult = VerifyConfigurationResult;
        }
    }
}

#pragma warning restore 1591
