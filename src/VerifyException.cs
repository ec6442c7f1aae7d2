using System;

namespace ShopTownInstaller
{
    // A downloaded file whose hash does not match the manifest.
    internal class VerifyException : Exception
    {
        public VerifyException(string message) : base(message) { }
    }
}
