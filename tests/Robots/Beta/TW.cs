/*
 * Minimal robot that subscribes to one symbol's five-minute bars and prints each closed bar.
 */
using AlveVio.SDK;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace Beta;

public class TW : Robot
{
    public override void Initialize() => Subscribe("GARAN", BarPeriod.Min5);

    public override void OnBarClose(string symbol, BarPeriod period, Bar bar) => Console.WriteLine($"beta bar {symbol} {period}");
}
