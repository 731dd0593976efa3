using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Pins the dedicated server's self-signed certificate: only a certificate whose SHA-256 (hex, of the DER bytes)
/// equals GameSettings.DedicatedServerCertificatePin is accepted, for HTTPS requests and for the relay socket.
/// </summary>
public static class DedicatedServerTls
{
    /// <summary>Why the last certificate was rejected ("" if none was).</summary>
    public static string LastRejection { get; private set; } = "";

    /// <summary>Makes the request accept only the pinned server certificate.</summary>
    public static void AttachCertificatePin(UnityWebRequest req)
    {
        if (req != null)
            req.certificateHandler = new PinnedCertificateHandler();
    }

    /// <summary>RemoteCertificateValidationCallback for the relay's SslStream: the pin decides, not the chain.</summary>
    public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        return certificate != null && MatchesPin(certificate.GetRawCertData());
    }

    /// <summary>True when the DER certificate's SHA-256 equals the configured pin (case and ':' ignored); an empty pin rejects.</summary>
    public static bool MatchesPin(byte[] derCertificate)
    {
        string actual = Convert.ToHexString(SHA256.HashData(derCertificate));
        string pin = (GameSettings.DedicatedServerCertificatePin ?? "").Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant();
        if (pin == actual)
            return true;

        LastRejection = pin.Length == 0
            ? $"the server's certificate (SHA-256 {actual}) is self-signed and DedicatedServerCertificatePin is not set"
            : $"the server's certificate (SHA-256 {actual}) does not match DedicatedServerCertificatePin";
        Debug.LogWarning($"[DedicatedServerTls] Rejected: {LastRejection}.");
        return false;
    }

    private sealed class PinnedCertificateHandler : CertificateHandler
    {
        protected override bool ValidateCertificate(byte[] certificateData)
        {
            return certificateData != null && MatchesPin(certificateData);
        }
    }
}
