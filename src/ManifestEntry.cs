namespace ShopTownInstaller
{
    // One line of the update manifest: a file of the game and the hash it must have.
    internal class ManifestEntry
    {
        public string Hash;    // lower-case hex SHA-256
        public long Size;      // bytes
        public string RelPath; // '/'-separated, under the install folder
    }
}
