using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Communication.Medium;
using Xunit;

namespace Visualization.Tests.Medium
{
    public class EthernetAdapterTests
    {
        [Fact]
        public void SendsToThePeerAndRaisesWhatThePeerAnswers()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var received = new List<byte>();
            var gotAnswer = new ManualResetEventSlim();

            using var adapter = new EthernetAdapter(IPAddress.Loopback, port, TimeSpan.FromSeconds(1));
            adapter.DataReceived += (_, e) => { lock (received) received.AddRange(e.Data); gotAnswer.Set(); };
            using var peer = listener.AcceptTcpClient();
            Assert.True(adapter.IsReady);

            adapter.Send(new byte[] { 0x02, 0xFD, 0x00, 0x01, 0x20, 0x62 });
            var buffer = new byte[6];
            int read = 0;
            while (read < 6) read += peer.GetStream().Read(buffer, read, 6 - read);
            Assert.Equal(new byte[] { 0x02, 0xFD, 0x00, 0x01, 0x20, 0x62 }, buffer);

            peer.GetStream().Write(new byte[] { 0x02, 0xFD, 0x00, 0x01, 0x21, 0x61 });
            Assert.True(gotAnswer.Wait(TimeSpan.FromSeconds(5)));
            lock (received) Assert.Equal(0x21, received[4]);

            adapter.Close();
            Assert.True(adapter.IsDisposed);
            listener.Stop();
        }

        [Fact]
        public void APeerThatClosesClearsReadinessAndTheReconnectedSocketIsReleased()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var notReady = new ManualResetEventSlim();

            var adapter = new EthernetAdapter(IPAddress.Loopback, port, TimeSpan.FromSeconds(1));
            adapter.IsReadyChanged += (_, e) => { if (!e.IsReady) notReady.Set(); };
            listener.AcceptTcpClient().Close();
            Assert.True(notReady.Wait(TimeSpan.FromSeconds(5)));
            Assert.False(adapter.IsReady);

            Assert.Equal(ICommunicationAdapter.ReestablishResult.Success, adapter.ReestablishConnection());
            using var peer = listener.AcceptTcpClient();
            Assert.True(adapter.IsReady);

            adapter.Dispose();
            Assert.True(peer.Client.Poll(5_000_000, SelectMode.SelectRead)); // closed by the adapter; it sent nothing
            listener.Stop();
        }
    }
}
