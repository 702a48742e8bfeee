// Stand-in for the host program's user profile: a named folder in the working directory where the
// profile's own files (such as saved logins) are kept.
namespace Tools
{
    public class Profile
    {
        public string Name { get; }
        public DirectoryInfo Directory { get; }

        public Profile(DirectoryInfo workingDirectory, string name)
        {
            Name = string.IsNullOrEmpty(name) ? "Default" : name;
            Directory = new DirectoryInfo(Path.Combine(workingDirectory.FullName, "Profiles", Name));
            Directory.Create();
        }
    }
}
