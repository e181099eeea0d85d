#pragma warning disable 1591

namespace _belmeVia.K2.Server.K2ServerLocalConfig {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetHostRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetHost", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public GetHostRequestBody Body;
        
        public GetHostRequest() {
        }
        
        public GetHostRequest(GetHostRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class GetHostRequestBody {
        
        public GetHostRequestBody() {
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetHostResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetHostResponse", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public GetHostResponseBody Body;
        
        public GetHostResponse() {
        }
        
        public GetHostResponse(GetHostResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class GetHostResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement GetHostResult;
        
        public GetHostResponseBody() {
        }
        
        public GetHostResponseBody(System.Xml.Linq.XElement GetHostResult) {
            this.GetHostResult = GetHostResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetUserInfoRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetUserInfo", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public GetUserInfoRequestBody Body;
        
        public GetUserInfoRequest() {
        }
        
        public GetUserInfoRequest(GetUserInfoRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class GetUserInfoRequestBody {
        
        public GetUserInfoRequestBody() {
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetUserInfoResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetUserInfoResponse", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public GetUserInfoResponseBody Body;
        
        public GetUserInfoResponse() {
        }
        
        public GetUserInfoResponse(GetUserInfoResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class GetUserInfoResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement GetUserInfoResult;
        
        public GetUserInfoResponseBody() {
        }
        
        public GetUserInfoResponseBody(System.Xml.Linq.XElement GetUserInfoResult) {
            this.GetUserInfoResult = GetUserInfoResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetModulesRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetModules", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public GetModulesRequestBody Body;
        
        public GetModulesRequest() {
        }
        
        public GetModulesRequest(GetModulesRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class GetModulesRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string Application;
        
        public GetModulesRequestBody() {
        }
        
        public GetModulesRequestBody(string Application) {
            this.Application = Application;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetModulesResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetModulesResponse", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public GetModulesResponseBody Body;
        
        public GetModulesResponse() {
        }
        
        public GetModulesResponse(GetModulesResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class GetModulesResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement GetModulesResult;
        
        public GetModulesResponseBody() {
        }
        
        public GetModulesResponseBody(System.Xml.Linq.XElement GetModulesResult) {
            this.GetModulesResult = GetModulesResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetWSConfigurationRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetWSConfiguration", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public GetWSConfigurationRequestBody Body;
        
        public GetWSConfigurationRequest() {
        }
        
        public GetWSConfigurationRequest(GetWSConfigurationRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class GetWSConfigurationRequestBody {
        
        public GetWSConfigurationRequestBody() {
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetWSConfigurationResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetWSConfigurationResponse", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public GetWSConfigurationResponseBody Body;
        
        public GetWSConfigurationResponse() {
        }
        
        public GetWSConfigurationResponse(GetWSConfigurationResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class GetWSConfigurationResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement GetWSConfigurationResult;
        
        public GetWSConfigurationResponseBody() {
        }
        
        public GetWSConfigurationResponseBody(System.Xml.Linq.XElement GetWSConfigurationResult) {
            this.GetWSConfigurationResult = GetWSConfigurationResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class EnumUsersRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="EnumUsers", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public EnumUsersRequestBody Body;
        
        public EnumUsersRequest() {
        }
        
        public EnumUsersRequest(EnumUsersRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class EnumUsersRequestBody {
        
        public EnumUsersRequestBody() {
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class EnumUsersResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="EnumUsersResponse", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public EnumUsersResponseBody Body;
        
        public EnumUsersResponse() {
        }
        
        public EnumUsersResponse(EnumUsersResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class EnumUsersResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement EnumUsersResult;
        
        public EnumUsersResponseBody() {
        }
        
        public EnumUsersResponseBody(System.Xml.Linq.XElement EnumUsersResult) {
            this.EnumUsersResult = EnumUsersResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class IsValidEscapeTokenRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="IsValidEscapeToken", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public IsValidEscapeTokenRequestBody Body;
        
        public IsValidEscapeTokenRequest() {
        }
        
        public IsValidEscapeTokenRequest(IsValidEscapeTokenRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class IsValidEscapeTokenRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string ConfigurationID;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string HostID;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string ClientToken;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Order=3)]
        public System.DateTime EscapeTo;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=4)]
        public string ServerToken;
        
        public IsValidEscapeTokenRequestBody() {
        }
        
        public IsValidEscapeTokenRequestBody(string ConfigurationID, string HostID, string ClientToken, System.DateTime EscapeTo, string ServerToken) {
            this.ConfigurationID = ConfigurationID;
            this.HostID = HostID;
            this.ClientToken = ClientToken;
            this.EscapeTo = EscapeTo;
            this.ServerToken = ServerToken;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class IsValidEscapeTokenResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="IsValidEscapeTokenResponse", Namespace="http://www.belmevia.example/ResourceKit", Order=0)]
        public IsValidEscapeTokenResponseBody Body;
        
        public IsValidEscapeTokenResponse() {
        }
        
        public IsValidEscapeTokenResponse(IsValidEscapeTokenResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.belmevia.example/ResourceKit")]
    public partial class IsValidEscapeTokenResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement IsValidEscapeTokenResult;
        
        public IsValidEscapeTokenResponseBody() {
        }
        
        public IsValidEscapeTokenResponseBody(System.Xml.Linq.XElement IsValidEscapeTokenResult) {
            this.IsValidEscapeTokenResult = IsValidEscapeTokenResult;
        }
    }
}

#pragma warning restore 1591
