/*
 * Pairs a name with a configuration held both as a string and as a SESARConfig object; the class
 * has no logic of its own.
 */
using Newtonsoft.Json;
using System;

using System.Security.AccessControl;

using SESAR.Helpers;
using System.Security.Cryptography;
using SESAR.Models;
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
