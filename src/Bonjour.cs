/*
 * Publishes a _remoteflight._tcp service record carrying the server's port and a version property.
 * Start creates the multicast service, wraps it in service discovery and advertises one profile
 * before it starts sending. Stop withdraws the profile and releases both objects.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Makaretu.Dns;

namespace RemoteFlightServer
{
    // Announces the server on the local network as a DNS-SD service over mDNS.
    public class Bonjour
    {
        public readonly string Name = "RemoteFlight Server on " + Environment.MachineName;
        private MulticastService mdns;
        private ServiceDiscovery discovery;
        private ServiceProfile profile;

        public bool Start(int port, string version)
        {
            try
            {
                mdns = new MulticastService(nics => nics.Where(nic => nic.OperationalStatus != OperationalStatus.Down));
                discovery = new ServiceDiscovery(mdns);
                profile = new ServiceProfile(Name, "_remoteflight._tcp", (ushort)port);
                profile.AddProperty("version", version);
                discovery.Advertise(profile);
                mdns.Start();
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log("Bonjour could not start: " + exception.Message);
                // Stop releases whatever was created before the exception. It nulls each field it
                // handles, so calling it again does nothing.
                Stop();
                return false;
            }
        }

        public void Stop()
        {
            if (discovery != null)
            {
                discovery.Unadvertise(profile);
                discovery.Dispose();
                discovery = null;
            }
            if (mdns != null)
            {
                mdns.Stop();
                mdns = null;
            }
        }
    }
}
