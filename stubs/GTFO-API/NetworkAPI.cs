// Stand-in for GTFO-API's NetworkAPI: named events with a plain struct payload, sent as its bytes over the lobby.
using System.Runtime.InteropServices;
using SNetwork;

namespace GTFO.API
{
    public static class NetworkAPI
    {
        private static readonly Dictionary<string, Action<ulong, byte[]>> Handlers = new();

        static NetworkAPI() => SNet.Received += (from, name, data) =>
        {
            if (Handlers.TryGetValue(name, out var handle)) handle(from, data);
        };

        public static void RegisterEvent<T>(string name, Action<ulong, T> onReceive) where T : struct =>
            Handlers[name] = (from, data) => onReceive(from, MemoryMarshal.Read<T>(data));

        /// <summary>To every other player.</summary>
        public static void InvokeEvent<T>(string name, T payload, SNet_ChannelType channel) where T : struct =>
            SNet.Send(null, name, Bytes(payload));

        /// <summary>To one player.</summary>
        public static void InvokeEvent<T>(string name, T payload, SNet_Player target, SNet_ChannelType channel) where T : struct =>
            SNet.Send(target, name, Bytes(payload));

        /// <summary>
        /// InvokeEvent ignores the channel here, while GTFO-API sends on it.
        /// </summary>
        private static byte[] Bytes<T>(T payload) where T : struct =>
            MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref payload, 1)).ToArray();
    }
}
