namespace Basics {
    using System.Security.Cryptography;

    /// <summary>
    /// The RSA key of this host, which the licence data of a machine profile name. It is read from
    /// the machine key container of that name, which this library never creates: where the
    /// container does not exist, reading it throws and the profile leaves the key out.
    /// </summary>
    public static class BaseLicenseGrant_HostKey {

        public const string ContainerName = "BaseLicenseGrant_HostKey";

        /// <summary>
        /// Gets the host key as XML, private part included.
        /// </summary>
        public static string HostKey {
            get {
                CspParameters cp = new CspParameters();
                cp.KeyContainerName = ContainerName;
                cp.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp)) {
                    rsa.PersistKeyInCsp = true;
                    return rsa.ToXmlString(true);
                }
            }
        }
    }
}
