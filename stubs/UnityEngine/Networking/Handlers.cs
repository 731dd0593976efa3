// Stand-in for the Unity engine (not Unity's code): download, upload and certificate handlers of UnityWebRequest.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>Holds the body of a response.</summary>
    public class DownloadHandler : IDisposable
    {
        /// <summary>The raw body bytes.</summary>
        public byte[] data { get; private set; }
        /// <summary>The body as UTF-8 text.</summary>
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        /// <summary>True once the body has arrived.</summary>
        public bool isDone { get; private set; }

        /// <summary>Stores the body on the main thread; returns an error text when it cannot be processed.</summary>
        internal virtual string Receive(byte[] body, bool success)
        {
            data = body;
            isDone = true;
            return null;
        }

        /// <summary>Releases the handler.</summary>
        public virtual void Dispose() { }
    }

    /// <summary>Keeps the body in memory.</summary>
    public class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Decodes the body into a Texture2D.</summary>
    public class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>Creates the handler; readable keeps the pixels on the CPU (always so here).</summary>
        public DownloadHandlerTexture(bool readable = false) { }

        /// <summary>The decoded texture, or null.</summary>
        public Texture2D texture { get; private set; }

        internal override string Receive(byte[] body, bool success)
        {
            base.Receive(body, success);
            if (!success)
                return null;
            var tex = new Texture2D(2, 2);
            if (tex.LoadImage(body))
            {
                texture = tex;
                return null;
            }
            return "Failed to decode texture";
        }

        /// <summary>The texture of a finished texture request.</summary>
        public static Texture2D GetContent(UnityWebRequest www) { return ((DownloadHandlerTexture)www.downloadHandler).texture; }
    }

    /// <summary>Supplies a request body.</summary>
    public class UploadHandler : IDisposable
    {
        /// <summary>The body bytes.</summary>
        public byte[] data { get; protected set; }
        /// <summary>Content-Type sent with the body (a request header overrides it).</summary>
        public string contentType { get; set; }

        /// <summary>Releases the handler.</summary>
        public void Dispose() { }
    }

    /// <summary>Sends a byte array as the body.</summary>
    public class UploadHandlerRaw : UploadHandler
    {
        /// <summary>Creates the handler over the given bytes.</summary>
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    /// <summary>Decides whether a server certificate is accepted.</summary>
    public class CertificateHandler : IDisposable
    {
        /// <summary>Override to accept the certificate (DER bytes); the default rejects it.</summary>
        protected virtual bool ValidateCertificate(byte[] certificateData) { return false; }

        internal bool Validate(byte[] certificateData) { return ValidateCertificate(certificateData); }

        /// <summary>Releases the handler.</summary>
        public void Dispose() { }
    }
}
