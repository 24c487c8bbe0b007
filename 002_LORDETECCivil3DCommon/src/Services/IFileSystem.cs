namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Abstraction over the file-system operations the plugin uses.
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>
        /// Abstraction over file access so tests can replace it.
        /// </summary>
        bool FileExists(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string contents);
        /// <summary>
        /// Writes the whole file in one step, so readers never see a partly written file.
        /// </summary>
        void WriteAllTextAtomic(string path, string contents);
        void CreateDirectory(string path);
    }
}
