/*
 * Selects the temperature source for scatter plots (estimate, actual or one of three references)
 * and for the scope, how long scatter points persist, how current is measured, and the long-term
 * items.
 */
namespace LanviVel.IV
{
    #region Enums
    public enum ScatterTempSource
    {
        Estimate = 0,
        Actual = 1,
        Tref1 = 2,
        Tref2 = 3,
        Tref3 = 4
    };

    public enum ScopeTempSource
    {
        Estimate = 0,
        Actual = 1
    };

    public enum ScatPersist
    {
        Persist_None = 0,
        /// <summary>
        /// Persist_Low, Persist_Medium and Persist_Full take the implicit values 1, 2 and 3.
        /// </summary>
        Persist_Low,
        Persist_Medium,
        Persist_Full
    };

    public enum IModeValues
    {
        MaxPositive = 0,
        RMS = 1
    };

    /// <summary>
    /// Its fifteen items run from 0 to 14: upper and lower current and temperatures, then three
    /// references and two IR thermistors.
    /// </summary>
    public enum LongTermItems
    {
        UpperI = 0,
        UpperTjiEst,
        UpperTjiAct,
        UpperTjdEst,
        UpperTjdAct,
        LowerI,
        LowerTjiEst,
        LowerTjiAct,
        LowerTjdEst,
        LowerTjdAct,
        Tref1,
        Tref2,
        Tref3,
        IRTherm1,
        IRTherm2
    };
    #endregion Enums
}
