namespace BlastoiseSurvivor {
    /// <summary>Where a body stands in the Gigantamax cycle; sent as one byte.</summary>
    public enum GigantamaxPhase : byte { Base, Entering, Active, Returning, ReturnBlocked, Inactive, Cooldown }

    /// <summary>The next transition GigantamaxTimeline asks the session to run.</summary>
    internal enum GigantamaxStep { None, SwapIn, Activate, Return, SwapOut, Finish }

    /// <summary>Kinds of Gigantamax network packets; sent as one byte, Capabilities lowest and Presentation highest.</summary>
    public enum GigantamaxPacket : byte { Capabilities, RequestSnapshot, RequestTransform, Notice, Session, Turrets, Shot, Presentation }
}
