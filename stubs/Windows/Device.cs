// Stand-in for the Windows Runtime's device and app facts: no orientation sensor, no account picture, the device family
// from DEVICE_FAMILY, the package's name, and string resources read from the library's embedded Resources.resw.
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Devices.Sensors
{
    public enum SimpleOrientation
    {
        NotRotated,
        Rotated90DegreesCounterclockwise,
        Rotated180DegreesCounterclockwise,
        Rotated270DegreesCounterclockwise,
        Faceup,
        Facedown
    }

    public sealed class SimpleOrientationSensorOrientationChangedEventArgs
    {
    }

    public sealed class SimpleOrientationSensor
    {
        private SimpleOrientationSensor()
        {
        }

        public event TypedEventHandler<SimpleOrientationSensor, SimpleOrientationSensorOrientationChangedEventArgs> OrientationChanged;

        /// <summary>There is no sensor on this machine.</summary>
        public static SimpleOrientationSensor GetDefault() => null;

        public SimpleOrientation GetCurrentOrientation() => SimpleOrientation.NotRotated;
    }
}

namespace Windows.System.UserProfile
{
    public enum AccountPictureKind
    {
        SmallImage,
        LargeImage,
        Video
    }

    public static class UserInformation
    {
        /// <summary>The user has no account picture here.</summary>
        public static IStorageFile GetAccountPicture(AccountPictureKind kind) => null;
    }
}

namespace Windows.System.Profile
{
    public sealed class AnalyticsVersionInfo
    {
        /// <summary>Windows.Desktop, or what the environment variable DEVICE_FAMILY says.</summary>
        public string DeviceFamily => Environment.GetEnvironmentVariable("DEVICE_FAMILY") is string family && family.Length > 0 ? family : "Windows.Desktop";
    }

    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public string DisplayName => Assembly.GetEntryAssembly()?.GetName().Name;
    }
}

namespace Windows.ApplicationModel.Resources
{
    public sealed class ResourceLoader
    {
        private readonly XDocument resources;

        private ResourceLoader(XDocument resources) => this.resources = resources;

        /// <summary>"Assembly/File" names the File.resw embedded in the loaded assembly of that name.</summary>
        public static ResourceLoader GetForCurrentView(string name)
        {
            var parts = name.Split('/');
            var assembly = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == parts[0]);
            var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(parts[1] + ".resw"));
            using var stream = assembly.GetManifestResourceStream(resource);
            return new ResourceLoader(XDocument.Load(stream));
        }

        public string GetString(string resource)
        {
            return resources.Root.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == resource)?.Element("value")?.Value ?? "";
        }
    }
}
