/// <summary>
/// Turns a scatter persistence level into long-term and short-term alpha values and their update
/// intervals. Higher persistence raises the long-term alpha through 0, 0.75, 0.85 and 1.0 and
/// lengthens its interval through 0, 50, 500 and int.MaxValue. The short-term interval is 10 in
/// every case. A level that matches none of the four cases leaves all four properties at zero.
/// </summary>
public class ScatPersistValues
{
    public double LtAlpha { get; private set; }
    public uint LtAlphaInterval { get; private set; }
    public double StAlpha { get; private set; }
    public uint StAlphaInterval { get; private set; }

    // Short-term alpha always the same
    public ScatPersistValues(LanviVel.IV.ScatPersist persist)
    {
        switch (persist)
        {
            case LanviVel.IV.ScatPersist.Persist_None:
                this.LtAlpha = 0.0;
                this.LtAlphaInterval = 0;
                this.StAlpha = 0.7;
                this.StAlphaInterval = 10;
                break;

            case LanviVel.IV.ScatPersist.Persist_Low:
                this.LtAlpha = 0.75;
                this.LtAlphaInterval = 50;
                this.StAlpha = 0.7;
                this.StAlphaInterval = 10;
                break;

            case LanviVel.IV.ScatPersist.Persist_Medium:
                this.LtAlpha = 0.85;
                this.LtAlphaInterval = 500;
                this.StAlpha = 0.7;
                this.StAlphaInterval = 10;
                break;

            case LanviVel.IV.ScatPersist.Persist_Full:
                this.LtAlpha = 1.0;
                // int.MaxValue is the largest interval that still fits a signed 32-bit
                // value.
                this.LtAlphaInterval = int.MaxValue;
                this.StAlpha = 0.7;
                this.StAlphaInterval = 10;
                break;
        }
    }
}
