/*
 * Builds the two ends of the TCP remoting link to the handshake server. GetHandshakeServer runs in
 * the manager: it registers a channel listening on the given port and publishes a new
 * HandshakeServer under the URI "HandshakeServer". GetRemoteHandshakeServer runs in a client
 * process: it registers a channel from the caller's properties and returns a proxy for the given
 * URL.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace SSA.Remoting
{
    /// <summary>
    /// This class is responsible for connecting with a HandshakeServer thus enabling the hook to 
    /// interact with the ssa_manager.
    /// </summary>
    public class HandshakeServerFactory
    {
        /// <summary>
        /// Obtains a remote handshake server object using the specified url.
        /// </summary>
        /// <param name="url">address of remote handshake server</param>
        /// <param name="props">properties to use for the tcp channel to make the connection</param>
        /// <returns>proxy to remote handshake server</returns>
        public static IHandshakeServer GetRemoteHandshakeServer(string url, IDictionary props)
        {
            // Full type filtering on the server sink allows objects such as delegates, forms and
            // hook factories to be deserialized in calls. Setting rejectRemoteRequests limits the
            // channel to connections from the local machine. The caller's props dictionary is
            // changed in place.
            BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
            BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
            serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
            props["rejectRemoteRequests"] = true;
            IChannel chan = new TcpChannel(props, clientSinkProvider, serverSinkProvider);
            ChannelServices.RegisterChannel(chan, false);
            // Activator.GetObject only builds a proxy; no connection is made until the first call
            // through it.
            return (IHandshakeServer)Activator.GetObject(typeof(HandshakeServer), url);
        }

        /// <summary>
        /// Sets up a tcp channel on the local machine at the specified port, and returns a handle to the HandshakeServer
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static IHandshakeServer GetHandshakeServer(int port)
        {
            IDictionary props = new Hashtable();
            BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
            BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
            serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
            props["name"] = "HandshakeChannel";
            props["port"] = port;
            props["rejectRemoteRequests"] = true;

            HandshakeServer hs = new HandshakeServer("SSA_Host1");

            IChannel channel = new TcpChannel(props, clientSinkProvider, serverSinkProvider);
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(hs, "HandshakeServer");

            return hs;
        }
    }

}
