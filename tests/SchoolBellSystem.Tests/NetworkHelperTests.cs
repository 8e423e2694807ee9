/*
 * Checks which IPv4 addresses NetworkHelper accepts as reachable on the local network, and that a
 * valid preferred address is kept.
 */
using System.Net;
using Xunit;

namespace SchoolBellSystem.Tests
{
    public class NetworkHelperTests
    {
        /// <summary>
        /// Only the private LAN address passes; loopback, link-local, 0.x, multicast and broadcast
        /// are all rejected.
        /// </summary>
        [Theory]
        [InlineData("192.168.1.20", true)]
        [InlineData("127.0.0.1", false)]
        [InlineData("169.254.3.4", false)]
        [InlineData("0.1.2.3", false)]
        [InlineData("224.0.0.1", false)]
        [InlineData("255.255.255.255", false)]
        public void IsValidLocalIPv4_AcceptsOnlyAddressesAPhoneCanReach(string ip, bool valid)
        {
            Assert.Equal(valid, NetworkHelper.IsValidLocalIPv4(IPAddress.Parse(ip)));
        }

        [Fact]
        public void IsValidLocalIPv4_RejectsIPv6()
        {
            Assert.False(NetworkHelper.IsValidLocalIPv4(IPAddress.IPv6Loopback));
        }

        [Fact]
        public void DetectActiveIpAddress_KeepsAValidPreferredAddress()
        {
            // The spaces around the preferred address are trimmed before it is returned.
            Assert.Equal("192.168.77.5", NetworkHelper.DetectActiveIpAddress(" 192.168.77.5 "));
        }
    }
}
