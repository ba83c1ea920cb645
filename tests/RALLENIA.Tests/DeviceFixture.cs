using System;
using System.Net;
using RALLENIA52Device;
using Xunit;

namespace RALLENIA.Tests
{
    /// <summary>
    /// The drivers' port is fixed, so the tests that talk to a device share one stand-in on
    /// 127.0.0.1 and run one after another.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        public DeviceServer Device { get; } = new DeviceServer(IPAddress.Loopback);

        public DeviceFixture()
        {
            Device.Start();
        }

        public void Dispose()
        {
            Device.Stop();
        }
    }

    [CollectionDefinition("Device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }
}
