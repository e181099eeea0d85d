#pragma warning disable 1591

namespace _belmeVia.K2.Server.K2ServerLocalConfig {
    
    
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.belmevia.example/ResourceKit", ConfigurationName="K2ServerLocalConfig.LocalConfigSoap")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface LocalConfigSoap {
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/GetHost", ReplyAction="*")]
        GetHostResponse GetHost(GetHostRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/GetHost", ReplyAction="*")]
        System.Threading.Tasks.Task<GetHostResponse> GetHostAsync(GetHostRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/GetUserInfo", ReplyAction="*")]
        GetUserInfoResponse GetUserInfo(GetUserInfoRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/GetUserInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<GetUserInfoResponse> GetUserInfoAsync(GetUserInfoRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/GetModules", ReplyAction="*")]
        GetModulesResponse GetModules(GetModulesRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/GetModules", ReplyAction="*")]
        System.Threading.Tasks.Task<GetModulesResponse> GetModulesAsync(GetModulesRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/GetWSConfiguration", ReplyAction="*")]
        GetWSConfigurationResponse GetWSConfiguration(GetWSConfigurationRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/GetWSConfiguration", ReplyAction="*")]
        System.Threading.Tasks.Task<GetWSConfigurationResponse> GetWSConfigurationAsync(GetWSConfigurationRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/EnumUsers", ReplyAction="*")]
        EnumUsersResponse EnumUsers(EnumUsersRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/EnumUsers", ReplyAction="*")]
        System.Threading.Tasks.Task<EnumUsersResponse> EnumUsersAsync(EnumUsersRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/IsValidEscapeToken", ReplyAction="*")]
        IsValidEscapeTokenResponse IsValidEscapeToken(IsValidEscapeTokenRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/ResourceKit/IsValidEscapeToken", ReplyAction="*")]
        System.Threading.Tasks.Task<IsValidEscapeTokenResponse> IsValidEscapeTokenAsync(IsValidEscapeTokenRequest request);
    }
}

#pragma warning restore 1591
