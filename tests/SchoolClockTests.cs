/*
 * Drives SchoolClock against the shipped holiday calendar at fixed UTC instants. It checks the
 * status, range, countdown, progress and next-event texts built for lessons, breaks, the edges of
 * the day, weekends, holidays, a shortened last day and uncovered years, plus NextSchoolStart and
 * the Easter-dependent public holidays.
 */
using System.Globalization;
using Unterrichtszeiten;

public class SchoolClockTests
{
    // Read as ClockWindow reads it: the shipped Ferien.json beside the built program.
    static readonly SchoolClock Clock = new(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ferien.json")));

    /// <summary>
    /// Instants are in UTC while the expected texts show Berlin time, one hour ahead in winter and
    /// two in summer, so the clock must convert before choosing a period.
    /// </summary>
    static ClockState At(string utc) => Clock.Evaluate(DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture));

    [Fact]
    public void LessonCountsDownToItsEnd()
    {
        var state = At("2026-12-14T07:20:00Z"); // Monday 08:20 in Berlin
        Assert.Equal(("1. Stunde", "07:55 – 08:40 Uhr", "Bis zum Ende der Stunde"), (state.Status, state.Range, state.Label));
        // The lesson lasts 2700 s (07:55–08:40). At 08:20, 1500 s have passed and 1200 remain, so
        // Progress is 1500/2700 ≈ 0.556.
        Assert.Equal(1200, state.Remaining);
        Assert.Equal(1500 / 2700.0, state.Progress, 6);
        Assert.Equal("Danach: 2. Stunde · 08:40 Uhr", state.Next);
    }

    [Fact]
    public void LunchBreakIsAnnouncedAndCountedDown()
    {
        // 10:00Z is 11:00 local, in the lesson before lunch. 10:20Z is 11:20, inside the break,
        // 1500 s before it ends at 11:45.
        Assert.Equal("Danach: 2. Pause · Mensazeit · 11:15 Uhr", At("2026-12-14T10:00:00Z").Next);
        var pause = At("2026-12-14T10:20:00Z");
        Assert.Equal(("2. Pause", "Bis zum Ende der Pause", 1500), (pause.Status, pause.Label, pause.Remaining));
        Assert.Equal("Danach: 5. Stunde · 11:45 Uhr", pause.Next);
    }

    [Fact]
    public void BeforeAndAfterTheSchoolDay()
    {
        var morning = At("2026-12-14T06:00:00Z");
        // 06:00Z is 07:00 local, 3300 s (55 min) before the 07:55 start.
        Assert.Equal(("Unterrichtsfreie Zeit", "Die 1. Stunde beginnt in", 3300), (morning.Status, morning.Label, morning.Remaining));
        Assert.Equal("Start um 07:55 Uhr. Guten Morgen!", morning.Next);
        Assert.Equal("Danach: Unterrichtsschluss. Schönen Feierabend!", At("2026-12-14T15:00:00Z").Next);
        // At 16:00 local a final period still runs. By 17:00 there is no countdown, so Remaining
        // is null.
        var evening = At("2026-12-14T16:00:00Z");
        Assert.Equal(("Zeit zum Durchatmen", null, "Nächster Unterricht: Morgen · 07:55 Uhr"), (evening.Label, evening.Remaining, evening.Next));
    }

    [Fact]
    public void DaysWithoutLessonsAreNamed()
    {
        // 12 December 2026 is a Saturday, so the next lesson is Monday the 14th.
        var weekend = At("2026-12-12T09:00:00Z");
        Assert.Equal(("Wochenende", "Heute kein regulärer Unterricht", null), (weekend.Status, weekend.Range, weekend.Current));
        Assert.Equal("Nächster Unterricht: Mo, 14.12. · 07:55 Uhr", weekend.Next);
        Assert.Equal("Karfreitag", At("2026-04-03T08:00:00Z").Status);
        var holidays = At("2026-10-20T08:00:00Z");
        Assert.Equal(("Herbstferien", "Herbstferien: 19.10.2026 – 30.10.2026"), (holidays.Status, holidays.Calendar));
    }

    [Fact]
    public void LastDayBeforeSummerHolidaysEndsAfterTheThirdLesson()
    {
        // 10:00 local on 8 July falls in the 3rd lesson, after which the day ends. At 11:00 the
        // range shows the early 10:30 finish, and the next lesson comes after the summer holidays.
        var third = At("2026-07-08T08:00:00Z");
        Assert.Equal(("3. Stunde", "Danach: Unterrichtsschluss. Schönen Feierabend!", "Vor den Sommerferien: Schluss nach der 3. Stunde."),
            (third.Status, third.Next, third.Calendar));
        var after = At("2026-07-08T09:00:00Z");
        Assert.Equal(("Unterrichtsfreie Zeit", "Unterricht bis 10:30 Uhr"), (after.Status, after.Range));
        Assert.Equal("Nächster Unterricht: Do, 20.08. · 07:55 Uhr", after.Next);
    }

    [Fact]
    public void YearsOutsideTheCalendarAskForACheck()
    {
        // 2031 lies beyond Ferien.json, so both texts ask for a check instead of guessing.
        var state = At("2031-03-04T16:00:00Z");
        Assert.Equal("Ferienkalender nicht abgedeckt – bitte Termine prüfen.", state.Calendar);
        Assert.Equal("Nächsten Schultag bitte im Kalender prüfen.", state.Next);
    }

    [Fact]
    public void NextSchoolStartSkipsHolidaysAndTheWeekendAfter()
    {
        // 18 December 2026 is a Friday. The Christmas holidays and the weekend after them are
        // skipped, giving Monday 4 January.
        Assert.Equal("Nächster Unterricht: Mo, 04.01. · 07:55 Uhr", Clock.NextSchoolStart(new DateOnly(2026, 12, 18)));
    }

    [Theory]
    [InlineData("2026-04-03", "2026-04-06", "2026-05-14", "2026-05-25")]
    [InlineData("2027-03-26", "2027-03-29", "2027-05-06", "2027-05-17")]
    [InlineData("2030-04-19", "2030-04-22", "2030-05-30", "2030-06-10")]
    public void EasterHolidaysMoveWithEaster(string friday, string monday, string ascension, string whitMonday)
    {
        // Each row holds Good Friday, Easter Monday, Ascension (Easter + 39 days) and Whit Monday
        // (Easter + 50) for one year. In 2026, Easter on 5 April gives 14 May and 25 May.
        string? On(string date) => SchoolClock.PublicHoliday(DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        Assert.Equal(new[] { "Karfreitag", "Ostermontag", "Christi Himmelfahrt", "Pfingstmontag" },
            new[] { On(friday), On(monday), On(ascension), On(whitMonday) });
    }
}
