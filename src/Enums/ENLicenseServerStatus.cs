namespace Common.GateKeeper.Enums
{
    /// <summary>
    /// To check license server's status.
    /// </summary>
    public enum ENLicenseServerStatus
    {
        /// <summary>
        /// Available is pinned to zero, so a default-initialised status reads as available.
        /// </summary>
        LICENSE_SERVER_AVAILABLE = 0, //License server is in available state.
        /// <summary>
        /// Takes the value one implicitly.
        /// </summary>
        LICENSE_SERVER_UNAVAILABLE //License server is in unavailable state.
    }

    /// <summary>
    /// License node type
    /// </summary>
    public enum ENLicenseType
    {
        /// <summary>
        /// Values start at one, so zero matches neither type.
        /// </summary>
        NodeLocked = 1, //Node locked
        Floating = 2, //Floating
    }
}
