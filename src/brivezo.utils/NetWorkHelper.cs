/*
 * Checks network reachability by sending one ping with a 200 ms timeout. Any failure or exception
 * counts as not connected.
 */
using System;
using System.Net.NetworkInformation;

namespace brivezo.utils
{
    public class NetWorkHelper
    {
        public static bool IsConnected_Wlan(string dns = "114.114.115.115")
        {
            try
            {
                using var ping = new Ping();
                // The default target is a fixed address, which the caller can replace.
                var reply = ping.Send(dns, timeout: 200);
                return reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
