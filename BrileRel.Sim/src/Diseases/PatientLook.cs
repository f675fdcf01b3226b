namespace BrileRel.Sim.Diseases
{
    /// <summary>
    /// The eleven ways a patient can look. Standard is the look everyone starts with.
    /// </summary>
    public enum PatientLook : byte
    {
        /// <summary>The ordinary look.</summary>
        Standard,

        /// <summary>
        /// Position gives each look its number, Standard being zero. Inserting a look renumbers
        /// every look after it.
        /// </summary>
        BloatyHead,

        SlackTongue,

        Baldness,

        Hairyitis,

        FracturedBones,

        Alien,

        Pregnant,

        Transparent,

        Invisible,

        Elvis
    }
}
