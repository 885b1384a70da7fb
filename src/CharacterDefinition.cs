namespace ElementsCombat
{
    /// <summary>
    /// Element values keep their names exactly as declared.
    /// </summary>
    public enum Element { Agua, Tierra, Fuego, Aire }

    // Left/right are from the POV of the VICTIM (the person the skill hits). They coincide with
    // the character's own left/right arms, never reversing to the projectile heading.
    public enum DeathSide
    {
        None,     // ambient shrink in place
        Front,    // bent backwards by a frontal impact
        Back,     // shoves the chest forwards
        /// <summary>
        /// Right and Left are named from the victim's view, not the attacker's or the projectile's.
        /// </summary>
        Right,    // blown to victim right / character left
        Left      // blown to victim left / character right
    }

    public enum ScreenId
    {
        Main, Modes, Profiles, Create, Setup, Loading, Match, Pause, Results, Options, Roster,
        Multiplayer
    }
}
