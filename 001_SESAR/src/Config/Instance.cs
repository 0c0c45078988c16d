using Newtonsoft.Json;
using System;

using System.Security.AccessControl;

using SESARCore.Helper;
using SESAR.Helpers;
using SESARCore.Manager;
using SESARCore.Config;
using SESARCore.Models.Contract;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.SecureExchanges;
using SecureExchangesSDK.Helpers;
using System.Security.Cryptography;
using SESAR.Models;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Answer;
using Microsoft.Graph;
using Azure.Identity;

namespace SESAR.Config
{
    public class Instance
    {
        public string Name { get; set; }
        public String CryptedConfig { get; set; }
        public SESARConfig Config { get; set; }
    }
}
