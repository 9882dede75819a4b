/*
 * Tests ServiceFactory and AssembliesProvider against a folder of stored service assemblies. A
 * shared fixture seeds both folders, and the tests expect start-up to move a pending copy in and
 * keep the old one as .bak. They also expect created instances to be cached and drawn from the
 * current assemblies, and a copy dropped in while running to be swapped in. A half-written copy
 * should wait, and an interface with no implementation should throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Demo.ServiceInterface;
using Xunit;

namespace VALRELIO.Services.AccessGate.ESB.Tests
{
    /// <summary>
    /// Has no implementing class, so resolving it drives the error path checked in
    /// InterfaceWithoutImplementationThrows.
    /// </summary>
    public interface IMissing
    {
    }

    /// <summary>
    /// AssembliesProvider starts once per AppDomain, so both store folders are laid out before
    /// the first call: AppStore holds Demo.ServiceImp.dll with one extra byte, and AppStoreUpdata
    /// a pending plain copy that start-up must move in.
    /// </summary>
    public class StoreFixture
    {
        public static readonly string Built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceImp", "Demo.ServiceImp.dll");
        public static readonly string Store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppStore");
        public static readonly string Updata = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppStoreUpdata");

        public StoreFixture()
        {
            // Deleting and recreating clears files left by an earlier run, which would otherwise
            // break the Assert.Empty checks on AppStoreUpdata.
            foreach (var dir in new[] { Store, Updata })
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            // The appended zero byte makes the old copy one byte longer than Built, for example
            // 4097 against 4096, so the .bak can be told apart from the moved-in update.
            File.WriteAllBytes(Path.Combine(Store, "Demo.ServiceImp.dll"), File.ReadAllBytes(Built).Concat(new byte[] { 0 }).ToArray());
            File.Copy(Built, Path.Combine(Updata, "Demo.ServiceImp.dll"));
        }
    }

    public class ServiceFactoryTests : IClassFixture<StoreFixture>
    {
        [Fact]
        public void CreateInstanceAnswersFromTheStoreAndCaches()
        {
            var greeter = ServiceFactory<IGreeter>.CreateInstance();

            Assert.Equal("Demo.ServiceImp.Greeter", greeter.GetType().FullName);
            Assert.Contains(greeter.GetType().Assembly, AssembliesProvider.Instance.CurrentAssemblies);
            Assert.Contains("Ann", greeter.Greet("Ann"));
            // A second call must return the very same object, showing the factory caches its
            // instance.
            Assert.Same(greeter, ServiceFactory<IGreeter>.CreateInstance());
        }

        [Fact]
        public void PendingUpdateIsMovedInAtStart()
        {
            // Reading CurrentAssemblies first makes sure the provider has started, whatever order
            // the tests run in.
            Assert.NotEmpty(AssembliesProvider.Instance.CurrentAssemblies);

            var built = new FileInfo(StoreFixture.Built).Length;
            Assert.Equal(built, new FileInfo(Path.Combine(StoreFixture.Store, "Demo.ServiceImp.dll")).Length);
            // The backup keeps the fixture's longer copy, so its length is Built plus the one
            // extra byte.
            Assert.Equal(built + 1, new FileInfo(Path.Combine(StoreFixture.Store, "Demo.ServiceImp.dll.bak")).Length);
            Assert.Empty(Directory.GetFiles(StoreFixture.Updata));
        }

        [Fact]
        public void CopiedUpdateIsSwappedInWhileRunning()
        {
            var before = ServiceFactory<IGreeter>.CreateInstance();
            ServiceFactory<IFarewell>.CreateInstance();

            // File.Copy without overwrite throws if a pending file is still present, so this
            // relies on start-up having emptied AppStoreUpdata.
            File.Copy(StoreFixture.Built, Path.Combine(StoreFixture.Updata, "Demo.ServiceImp.dll"));
            // Polls up to 50 times at 100 ms, giving the background swap about five seconds to
            // consume the file.
            for (var i = 0; i < 50 && Directory.GetFiles(StoreFixture.Updata).Length > 0; i++)
                Thread.Sleep(100);
            Assert.Empty(Directory.GetFiles(StoreFixture.Updata));

            var after = ServiceFactory<IGreeter>.CreateInstance();
            Assert.NotSame(before.GetType().Assembly, after.GetType().Assembly);
            Assert.Contains(after.GetType().Assembly, AssembliesProvider.Instance.CurrentAssemblies);
            // Each factory drops its cache, not only the first one called after the reload.
            Assert.Contains(ServiceFactory<IFarewell>.CreateInstance().GetType().Assembly, AssembliesProvider.Instance.CurrentAssemblies);
        }

        [Fact]
        public void UpdateStillBeingWrittenWaits()
        {
            Assert.NotEmpty(AssembliesProvider.Instance.CurrentAssemblies);
            var bytes = File.ReadAllBytes(StoreFixture.Built);
            var pending = Path.Combine(StoreFixture.Updata, "Demo.ServiceImp.dll");
            using (var fs = new FileStream(pending, FileMode.Create))
            {
                fs.Write(bytes, 0, bytes.Length / 2);
                fs.Flush();
                // While the writer still holds the stream after a one-second pause, the
                // half-written file must not have been taken from AppStoreUpdata.
                Thread.Sleep(1000);
                Assert.True(File.Exists(pending));
                fs.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
            }
            for (var i = 0; i < 50 && Directory.GetFiles(StoreFixture.Updata).Length > 0; i++)
                Thread.Sleep(100);
            // The stored file must have the full length, proving the complete file was moved and
            // not the half written earlier.
            Assert.Equal(bytes.Length, new FileInfo(Path.Combine(StoreFixture.Store, "Demo.ServiceImp.dll")).Length);
        }

        [Fact]
        public void InterfaceWithoutImplementationThrows()
        {
            var error = Assert.Throws<Exception>(() => ServiceFactory<IMissing>.CreateInstance());
            Assert.Contains("VALRELIO.Services.AccessGate.ESB.Tests.Missing", error.Message);
        }
    }
}
