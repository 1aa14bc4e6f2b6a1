using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

/// <summary>
///  DCRMPluginLicenseIService interface/contract for service.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContract(ConfigurationName = "DCRMPluginLicenseIService")]
public interface DCRMPluginLicenseIService
{

    [OperationContract(Action = "http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKey", ReplyAction = "http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKeyResponse")]
    string AddPluginLicenseKey(string encryptedData, string templicensekey, string crmzoneid);

    [OperationContract(Action = "http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKey", ReplyAction = "http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKeyResponse")]
    Task<string> AddPluginLicenseKeyAsync(string encryptedData, string templicensekey, string crmzoneid);

    [OperationContract(Action = "http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKey", ReplyAction = "http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKeyResponse")]
    string GetLicenseKey(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid);

    [OperationContract(Action = "http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKey", ReplyAction = "http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKeyResponse")]
    Task<string> GetLicenseKeyAsync(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid);


}
