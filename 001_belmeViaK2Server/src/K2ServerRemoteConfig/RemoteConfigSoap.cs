#pragma warning disable 1591

namespace _belmeVia.K2.Server.K2ServerRemoteConfig {
    
    
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.belmevia.example/M4GOConfigurations/", ConfigurationName="K2ServerRemoteConfig.RemoteConfigSoap")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface RemoteConfigSoap {
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/M4GOConfigurations/GetToken", ReplyAction="*")]
        GetTokenResponse GetToken(GetTokenRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/M4GOConfigurations/GetToken", ReplyAction="*")]
        System.Threading.Tasks.Task<GetTokenResponse> GetTokenAsync(GetTokenRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/M4GOConfigurations/GetConfiguration", ReplyAction="*")]
        GetConfigurationResponse GetConfiguration(GetConfigurationRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/M4GOConfigurations/GetConfiguration", ReplyAction="*")]
        System.Threading.Tasks.Task<GetConfigurationResponse> GetConfigurationAsync(GetConfigurationRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/M4GOConfigurations/UpdateConfiguration", ReplyAction="*")]
        UpdateConfigurationResponse UpdateConfiguration(UpdateConfigurationRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/M4GOConfigurations/UpdateConfiguration", ReplyAction="*")]
        System.Threading.Tasks.Task<UpdateConfigurationResponse> UpdateConfigurationAsync(UpdateConfigurationRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/M4GOConfigurations/VerifyConfiguration", ReplyAction="*")]
        VerifyConfigurationResponse VerifyConfiguration(VerifyConfigurationRequest request);
        
        // CODEGEN: Generazione di messaggio con l'attributo ParameterName non completamente supportata.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.belmevia.example/M4GOConfigurations/VerifyConfiguration", ReplyAction="*")]
        System.Threading.Tasks.Task<VerifyConfigurationResponse> VerifyConfigurationAsync(VerifyConfigurationRequest request);
    }
}

#pragma warning restore 1591
