using Evralix.Update;
using Xunit;

namespace Evralix.Tests.Update;

public class PackageTests
{
    internal sealed class RoomyDisk : IPlatform
    {
        public long FreeDiskBytes(string path) => 1L << 40;
        public bool IsMetered { get; set; }
        public int OsBuild => 19045;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Extract_writes_verified_files_and_refuses_a_tampered_one(bool tampered)
    {
        var files = Fx.Files("Evralix.exe", "lib/a.dll");
        var entries = Fx.Entries(files);
        var zipFiles = tampered ? files.Select(f => (f.Path, f.Path == "lib/a.dll" ? f.Bytes.Reverse().ToArray() : f.Bytes)).ToArray() : files;
        var zip = Fx.Zip(zipFiles);
        var dir = Fx.TempDir();
        var zipPath = Path.Combine(dir, "p.zip");
        File.WriteAllBytes(zipPath, zip);
        var dest = Path.Combine(dir, "versions", "1.1.0");

        void Run() => PackageInstaller.Extract(zipPath, Fx.Package(zip, files), entries, dest, "{\"version\":\"1.1.0\"}",
            new RoomyDisk(), NoFaults.Instance, CancellationToken.None);

        if (tampered)
        {
            Assert.Equal("file_hash_mismatch", Assert.Throws<UpdateException>(Run).Code);
            Assert.False(Directory.Exists(dest));
            return;
        }
        Run();
        Assert.True(Integrity.Check(dest, entries, deep: true).Ok);
        Assert.Equal("content of lib/a.dll", File.ReadAllText(Path.Combine(dest, "lib", "a.dll")));
    }

    [Fact]
    public void Version_pointer_round_trips_and_a_tampered_one_falls_back_to_its_backup()
    {
        var file = Path.Combine(Fx.TempDir(), "current.json");
        new VersionPointer("1.0.0", null, 1000).Write(file);
        new VersionPointer("1.1.0", "1.0.0", 2000, "1.0.0").Write(file);
        Assert.Equal(new VersionPointer("1.1.0", "1.0.0", 2000, "1.0.0"), VersionPointer.Read(file));

        File.WriteAllText(file, File.ReadAllText(file).Replace("1.1.0", "9.9.9"));

        Assert.Null(VersionPointer.TryParse(File.ReadAllText(file)));
        Assert.Equal("1.0.0", VersionPointer.Read(file)!.Version);
    }
}
