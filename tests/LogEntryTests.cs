/*
 * Tests how LogEntry.Classify picks a level and category from message text, including null input.
 * It also tests how ToString lays an entry out in padded columns.
 */
using Causeway;

public class LogEntryTests
{
    [Fact]
    public void Classify_FirstMatchDecidesLevelAndCategory()
    {
        // The first matching rule wins: "not paired" gives a Pairing warning.
        var notPaired = LogEntry.Classify("Device not paired");
        Assert.Equal((LogLevel.Warning, "Pairing"), (notPaired.Level, notPaired.Category));
        var connection = LogEntry.Classify("Connection failed");
        Assert.Equal((LogLevel.Error, "Connection"), (connection.Level, connection.Category));
        // "pairing code" is classified under Test, not Pairing.
        Assert.Equal("Test", LogEntry.Classify("Enter the pairing code").Category);
        Assert.Equal("Connection", LogEntry.Classify("Hub disconnected").Category);
        var opening = LogEntry.Classify("Opening: C:\\x");
        Assert.Equal((LogLevel.Success, "Files"), (opening.Level, opening.Category));
        var plain = LogEntry.Classify("Hello");
        Assert.Equal((LogLevel.Info, "General"), (plain.Level, plain.Category));
        // A null message is stored as an empty string.
        Assert.Equal("", LogEntry.Classify(null!).Message);
    }

    [Fact]
    public void ToString_PadsLevelAndCategoryIntoColumns()
    {
        var entry = new LogEntry { Timestamp = new DateTime(2026, 1, 2, 9, 5, 7), Level = LogLevel.Warning, Category = "Files", Message = "x" };
        // Time as HH:mm:ss, then level and category padded to fixed widths, then the message.
        Assert.Equal("09:05:07  Warning  Files       x", entry.ToString());
    }
}
