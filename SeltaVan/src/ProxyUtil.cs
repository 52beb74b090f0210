/*
 * Looks up, stores and removes Basic credentials for a proxy, keyed by the proxy URI in an
 * in-memory CredentialCache and by the proxy host in the Windows credential store. GetCredentials
 * tries the cache first, then the stored credential, and finally the default network credentials.
 * SaveCredentials replaces the cache entry and can also persist it, while DeleteCredentials clears
 * both. All three do nothing when the cache or the proxy is null.
 */
using System;
using System.Net;
using CredentialManagement;
using SeltaVan.util.logging;

namespace SeltaVan
{
    internal class ProxyUtil
    {

        static readonly string TAG = "ProxyUtil";
        static readonly Logger logger = Logger.Instance;
        static readonly string Basic = "Basic";

        public static NetworkCredential GetCredentials(CredentialCache credentialCache, Uri proxy)
        {
            logger.LogInfo(TAG, string.Format("GetCredentials({0}) ...", proxy));

            if (credentialCache == null || proxy == null)
            {
                return null;
            }

            // The lookup matches on the proxy URI and the "Basic" scheme, which is the same key
            // SaveCredentials adds under.
            NetworkCredential credentials = credentialCache.GetCredential(proxy, Basic);

            if (credentials == null)
            {
                // try the windows credential manager
                using (Credential cred = new Credential())
                {
                    // Stored entries are keyed by host alone, so proxies on one host with
                    // different ports share a single entry.
                    cred.Target = proxy.Host;
                    cred.Load();

                    // A blank username or password counts as no stored credential.
                    if (string.IsNullOrWhiteSpace(cred.Username) || string.IsNullOrWhiteSpace(cred.Password))
                    {
                        // last resort, use default network credentials
                        credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                    else
                    {
                        credentials = new NetworkCredential(cred.Username, cred.Password);
                    }
                }
            }

            return credentials;
        }

        public static void SaveCredentials(CredentialCache credentialCache, Uri proxy, string username, string password, bool rememberCreds)
        {
            logger.LogInfo(TAG, string.Format("SaveCredentials({0}, {1}, {2}) ...", proxy, username, rememberCreds));

            if (credentialCache == null || proxy == null ||
                string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return;
            }

            // Removing first lets a second save for the same proxy replace the old entry, since
            // CredentialCache.Add throws on a duplicate key.
            credentialCache.Remove(proxy, Basic);

            NetworkCredential credentials = new NetworkCredential(username, password);

            credentialCache.Add(proxy, Basic, credentials);

            // Without this flag the credentials last only as long as this cache object.
            if (rememberCreds)
            {
                using (Credential cred = new Credential())
                {
                    cred.Username = username;
                    cred.Password = password;
                    cred.Target = proxy.Host;
                    cred.Type = CredentialType.Generic;
                    cred.PersistanceType = PersistanceType.LocalComputer;
                    cred.Save();
                }
            }
        }

        public static void DeleteCredentials(CredentialCache credentialCache, Uri proxy)
        {
            logger.LogInfo(TAG, string.Format("DeleteCredentials({0}) ...", proxy));

            if (credentialCache == null || proxy == null)
            {
                return;
            }

            credentialCache.Remove(proxy, Basic);

            // This deletes the host-keyed entry that SaveCredentials writes, whether or not one
            // was ever saved.
            using (Credential cred = new Credential())
            {
                cred.Target = proxy.Host;
                cred.Delete();
            }
        }
    }
}
