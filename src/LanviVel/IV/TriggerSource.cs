/*
 * Chooses what triggers a capture: Vce (0) or current I (1).
 */
namespace LanviVel.IV
{
    #region Enums

    public enum TriggerSource
    {
        Vce = 0,
        I = 1
    };
    #endregion Enums
}
