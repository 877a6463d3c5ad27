using AlveVio.SDK;

namespace Slow;

/// <summary>Every scheduled callback runs past the production limit of five seconds.</summary>
public class TW : Robot
{
    public override void Initialize() => ScheduleEvery(TimeSpan.FromSeconds(1), "slow");

    public override void OnSchedule(string jobName)
    {
        var until = DateTime.UtcNow.AddSeconds(5.5);
        while (DateTime.UtcNow < until) { }
        Console.WriteLine("slow job");
    }
}
