using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

/// <summary>
/// Custom certificate handler for self-signed certificates
/// Only accepts certificates in development builds
/// </summary>
public class AcceptAllCertificatesSignedWithASpecificKeyPublicKey : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        // Accepts any certificate in development builds and rejects all others.
        return Debug.isDebugBuild;
    }
}
