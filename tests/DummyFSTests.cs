using System;
using System.IO;
using System.Linq;
using System.Text;
using Bramero.Filesystem;
using Bramero.Interfaces;
using Xunit;

namespace Tests
{
    // DummyFS serves c:\test as the folder c:/test of the working folder.
    public class DummyFSTests : IDisposable
    {
        readonly string old = Environment.CurrentDirectory;
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly DummyFS fs = new DummyFS("test");

        public DummyFSTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "c:", "test"));
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = old;
            Directory.Delete(dir, true);
        }

        string Local(string name) { return Path.Combine(dir, "c:", "test", name); }

        FileContext Open(string name, FileMode mode)
        {
            FileContext f;
            Assert.Equal(0, fs.Create(null, name, SearchFlag.Any, mode, FileAccess.ReadWrite, FileShare.ReadWrite, out f));
            return f;
        }

        [Fact]
        public void FilesAreWrittenReadListedRenamedAndDeleted()
        {
            FileContext f = Open("\\a.txt", FileMode.CreateNew);
            byte[] data = Encoding.ASCII.GetBytes("hello world");
            int count = data.Length;
            Assert.Equal(0, fs.Write(null, f, 0, ref count, ref data, 0));
            byte[] back = new byte[20];
            count = 5;
            Assert.Equal(0, fs.Read(null, f, 6, ref count, ref back, 2));
            Assert.Equal("world", Encoding.ASCII.GetString(back, 2, count));
            Assert.Equal(0, fs.Close(null, f));
            Assert.Equal("hello world", File.ReadAllText(Local("a.txt")));

            FileContext d = Open("", FileMode.Open);
            Assert.True(d.IsDirectory);
            Assert.Equal(0, fs.ReadDirectory(null, d));
            Assert.Equal(new[] { ".", "..", "a.txt" }, d.Items.Select(i => i.Name));
            Assert.Equal(11, d.Items[2].Size);

            Assert.Equal(0, fs.Rename(null, "\\a.txt", "\\b.txt"));
            Assert.True(File.Exists(Local("b.txt")));
            Assert.Equal(0, fs.Delete(null, "\\b.txt"));
            Assert.False(File.Exists(Local("b.txt")));
        }

        [Fact]
        public void DirectoriesAreMadeAndRemoved()
        {
            Assert.Equal(0, fs.CreateDirectory(null, "\\sub", FileAttributes.Normal));
            Assert.True(Directory.Exists(Local("sub")));
            File.WriteAllText(Path.Combine(Local("sub"), "x"), "x");
            Assert.Equal(145, fs.DeleteDirectory(null, "\\sub"));
            DirData data;
            Assert.Equal(0, fs.GetAttributes(null, "\\sub\\x", out data, SearchFlag.File));
            Assert.Equal("x", data.Name);
            DateTime when = new DateTime(2001, 2, 3, 4, 5, 6);
            Directory.SetLastWriteTime(Local("sub"), when);
            FileContext d = Open("\\sub", FileMode.Open);
            Assert.Equal(0, fs.GetAttributes(null, d, out data));
            Assert.Equal(when, data.LastWriteTime);
            Assert.Equal("sub", data.Name);
            File.Delete(Path.Combine(Local("sub"), "x"));
            Assert.Equal(0, fs.DeleteDirectory(null, "\\sub"));
            Assert.False(Directory.Exists(Local("sub")));
        }

        [Fact]
        public void AttributesTimesAndSizeAreSet()
        {
            File.WriteAllText(Local("a.txt"), "0123456789");
            FileContext f = Open("\\a.txt", FileMode.Open);
            DateTime when = new DateTime(2001, 2, 3, 4, 5, 6);
            Assert.Equal(0, fs.SetAttributes(null, f, new DirData { Size = 4 }, false));
            Assert.Equal(0, fs.SetAttributes(null, f, new DirData { Attrib = FileAttributes.ReadOnly, LastWriteTime = when }, false));
            fs.Close(null, f);
            FileInfo info = new FileInfo(Local("a.txt"));
            Assert.Equal(4, info.Length);
            Assert.Equal(when, info.LastWriteTime);
            Assert.True(info.IsReadOnly);
            DirData got;
            Assert.Equal(0, fs.GetAttributes(null, "\\a.txt", out got, SearchFlag.Any));
            Assert.Equal(when, got.LastWriteTime);
            info.IsReadOnly = false;
        }

        [Fact]
        public void LocksNeedALength()
        {
            FileContext f = Open("\\a.txt", FileMode.Create);
            Assert.Equal(0, fs.Lock(null, f, 0, 10));
            Assert.Equal(0, fs.Unlock(null, f, 0, 10));
            Assert.Equal(87, fs.Lock(null, f, 0, 0));
            fs.Close(null, f);
        }

        [Fact]
        public void FSInfoReadsTheDriveOfTheShare()
        {
            fsattr info;
            Assert.Equal(0, fs.FSInfo(null, out info));
            Assert.Equal("DummyFS", info.FSName);
            Assert.True(info.TotalBytes > 0 && info.FreeBytes > 0 && info.FreeBytes <= info.TotalBytes);
        }

        [Fact]
        public void RefusesWhatItCannotDo()
        {
            File.WriteAllText(Local("a.txt"), "a");
            File.WriteAllText(Local("b.txt"), "b");
            FileContext f;
            DirData data;
            Assert.Equal(2, fs.Create(null, "\\..\\..\\outside.txt", SearchFlag.Any, FileMode.Create, FileAccess.ReadWrite, FileShare.None, out f));
            Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
            Assert.Equal(80, fs.Create(null, "\\a.txt", SearchFlag.Any, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, out f));
            Assert.Equal(80, fs.CreateDirectory(null, "\\a.txt", FileAttributes.Normal));
            Assert.Equal(2, fs.Delete(null, "\\missing.txt"));
            Assert.Equal(2, fs.Create(null, "\\missing.txt", SearchFlag.File, FileMode.Open, FileAccess.Read, FileShare.None, out f));
            Assert.Equal(3, fs.GetAttributes(null, "\\missing", out data, SearchFlag.Directory));
            Assert.Equal(unchecked((int)0xC0000035), fs.Rename(null, "\\a.txt", "\\b.txt"));
            Assert.Equal(5, fs.DeleteDirectory(null, ""));

            byte[] buffer = new byte[1];
            int count = 1;
            Assert.Equal(0, fs.Create(null, "\\a.txt", SearchFlag.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, out f));
            Assert.Equal(87, fs.Write(null, f, 0, ref count, ref buffer, 0));
            Assert.Equal(87, fs.SetAttributes(null, f, new DirData { Size = 0 }, false));
            fs.Close(null, f);
            Assert.Equal(0, fs.Create(null, "\\b.txt", SearchFlag.File, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, out f));
            Assert.Equal(87, fs.Read(null, f, 0, ref count, ref buffer, 0));
            fs.Close(null, f);
        }
    }
}
