namespace FreeStyle.Launcher
{
    /// <summary>
    /// A connection node as the node list shows it. Host, Id, Name and UdpEnabled also come from
    /// the "Nodes" of cloud-launcher.json or of discovery; Milliseconds and Tested hold the last
    /// measurement, null with Tested set meaning the node did not answer.
    /// </summary>
    public sealed class RouteNode
    {
        public string Id;
        public string Name;
        public string Host;
        public bool UdpEnabled;
        public bool Automatic;
        public long? Milliseconds;
        public bool Tested;
        public override string ToString()
        {
            if (!Tested)
            {
                return Name;
            }
            return Milliseconds.HasValue ? Name + "  " + Milliseconds.Value + " ms" : Name + "  无响应";
        }
    }

    /// <summary>
    /// The node a login goes through. FellBack means the chosen relay did not answer and direct
    /// took its place.
    /// </summary>
    public sealed class RouteChoice
    {
        public RouteNode Node;
        public bool FellBack;
    }
}
