namespace GalsaLia.EmailManager.Common
{
    /// <summary>
    /// Windows virtual-key codes passed to GetKeyState.
    /// </summary>
    public enum VirtualKeyStates : int
    {
        VK_LCONTROL = 0xA2,
        VK_RCONTROL = 0xA3
    }
}
