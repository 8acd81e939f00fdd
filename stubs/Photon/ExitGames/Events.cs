// Stand-in for ExitGames.Client.Photon's event types: EventData (a received event) and SendOptions (delivery mode).
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;

        public override string ToString() => "Event " + Code + " from " + Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public bool Reliability;
        public bool Encrypt;
        public byte Channel;
    }
}
