namespace AlveVio.SDK.Enums;

/// <summary>
/// Desteklenen bar periyodu.
/// </summary>
public enum BarPeriod
{
    /// <summary>1 dakikalık bar (60 sn)</summary>
    Min1 = 1,
    /// <summary>5 dakikalık bar (300 sn)</summary>
    Min5 = 5,
    /// <summary>15 dakikalık bar (900 sn)</summary>
    Min15 = 15,
    /// <summary>30 dakikalık bar (1800 sn)</summary>
    Min30 = 30,
    /// <summary>60 dakikalık bar (3600 sn)</summary>
    Min60 = 60,
    /// <summary>4 saatlik bar (14400 sn)</summary>
    Hour4 = 240,
    /// <summary>Günlük bar (86400 sn)</summary>
    Daily = 1440,
    /// <summary>Haftalık bar (604800 sn)</summary>
    Weekly = 10080,
}
