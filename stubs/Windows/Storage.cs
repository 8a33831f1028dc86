// Stand-in for Windows.ApplicationModel.Package and Windows.Storage.ApplicationData of the Windows
// Runtime: the stand-in's own package family name and its local folder, kept as Windows keeps
// LocalState under Packages/<family name> in the user's local application data.
using System;
using System.IO;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();
    }

    public sealed class PackageId
    {
        public string FamilyName => "ServicesHost_standin";
    }
}

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder(Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Packages", ApplicationModel.Package.Current.Id.FamilyName, "LocalState")).FullName);
    }

    public sealed class StorageFolder
    {
        public StorageFolder(string path) => Path = path;

        public string Path { get; }
    }
}
