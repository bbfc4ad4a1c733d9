namespace BoucleEnScene.App.ViewModels;

internal static class MeterScale
{
    /** Haut de l'échelle. */
    public const double TrackTopDb = -12;
    public const double MasterTopDb = -6;
    public const double RangeDb = 60;

    /** Position, sur une échelle en unité, d'un niveau d'amplitude. */
    public static double Position(double peak, double topDb) =>
        peak <= 0 ? 0 : Math.Clamp((20 * Math.Log10(peak) - topDb) / RangeDb + 1, 0, 1);
}

/** Retombée d'un afficheur : la colonne, et le chiffre à côté d'elle. */
internal sealed class MeterBallistics
{
    /** Le porteur doit retomber en ~1,7 s, soit 2 % par image à 30 fps. */
    const double LevelFall = 0.02;
    /// <summary>
    /// The peak marker falls 1/150 of the scale per frame, so a full-scale fall takes 150 frames, 5
    /// s at 30 fps.
    /// </summary>
    const double PeakFall = 1.0 / 150;
    /** Images de tenue après une nouvelle crête : 1,5 s. */
    const int PeakHold = 45;

    double top;
    int hold;

    public double Level { get; private set; }
    public double Peak { get; private set; }

    public MeterBallistics(double topDb) => top = topDb;

    public void Update(double peak)
    {
        var position = MeterScale.Position(peak, top);

        // The column jumps up at once but drops by at most 0.02 per call, so 50 calls (about 1.7
        // s) cover the whole scale.
        Level = Math.Max(position, Level - LevelFall);

        /** Le porteur ne retombe pas si la crête monte : il la rejoint. */
        if (position >= Peak)
        {
            Peak = position;
            hold = PeakHold;
        }
        else if (hold > 0)
        {
            hold--;
        }
        else
        {
            // The marker never falls below the current column position.
            Peak = Math.Max(position, Peak - PeakFall);
        }
    }
}
