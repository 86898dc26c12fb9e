/*
 * Tests the market data clients and the daily import job, either against the stubs' data files or
 * against hand-built HTTP handlers. Expected values are read from the same CSV files the stubs
 * serve, so the tests follow the data rather than fixed numbers. The handler-based tests show that
 * an outage throws and is not cached, and that a malformed day is skipped while the asked
 * instrument is kept.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Modules.ModelOperations.ShadowRun;
using ObleNor.Modules.ModelOperations.ShadowRun.Features.ImportMarketData;
using ObleNor.Modules.ModelOperations.ShadowRun.Services;

namespace ObleNor.Tests;

[Collection(HostCollection.Name)]
public sealed class MarketDataTests(HostFixture host)
{
    /// <summary>
    /// Resolves from a new DI scope on each call.
    /// </summary>
    private T Service<T>() where T : notnull => host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Daily_bars_are_the_instruments_own_on_each_session_of_the_range()
    {
        var from = new DateOnly(2025, 9, 1);
        var to = new DateOnly(2025, 9, 14);
        var bars = await Service<IKrxDataService>().GetDailyOhlcvAsync("000660", from, to, CancellationToken.None);

        var sessions = await Service<IMarketCalendarService>().GetTradingSessionsAsync(from, to, CancellationToken.None);
        // Bar dates must equal the calendar's trading sessions exactly, so no session is missing
        // and no bar falls on a closed day.
        Assert.Equal(sessions, bars.Select(b => b.Date).ToList());
        // Pins one session in the range, because two empty lists would also pass the equality
        // above.
        Assert.Contains(new DateOnly(2025, 9, 5), sessions);
        // Chuseok 2025 and its substitute holiday close the market from 6 to 8 October.
        Assert.Equal([new DateOnly(2025, 10, 1), new DateOnly(2025, 10, 2), new DateOnly(2025, 10, 10)],
            await Service<IMarketCalendarService>().GetTradingSessionsAsync(new DateOnly(2025, 10, 1), new DateOnly(2025, 10, 10), CancellationToken.None));
        Assert.All(bars, b => Assert.Equal("000660", b.Ticker));
        // Closes are keyed by the CSV's yyyyMMdd day, which is why each bar date is formatted the
        // same way.
        var closes = StubData.Rows("krx_daily.csv").Where(r => r[1] == "000660").ToDictionary(r => r[0], r => decimal.Parse(r[5]));
        Assert.All(bars, b => Assert.Equal(closes[b.Date.ToString("yyyyMMdd")], b.Close));
    }

    [Fact]
    public async Task Disclosures_and_orders_are_filtered_by_company_range_and_account()
    {
        var disclosures = await Service<IOpenDartDataService>().GetDisclosuresAsync("005930", new DateOnly(2025, 1, 1), new DateOnly(2025, 12, 31), CancellationToken.None);
        // Disclosures are expected in file order, limited to the company and to days received in
        // 2025.
        var expected = StubData.Rows("opendart_disclosures.csv").Where(r => r[0] == "005930" && r[3].StartsWith("2025")).Select(r => r[2]).ToList();
        Assert.Equal(expected, disclosures.Select(d => d.reportName).ToList());

        var orders = await Service<IKisDataService>().GetTradingOrdersAsync("other-account", new DateOnly(2026, 11, 1), new DateOnly(2026, 12, 31), CancellationToken.None);
        // Only this account's orders executed in November and December 2026 are returned.
        Assert.Equal(["0000228001", "0000228002"], orders.Select(o => o.orderId).ToList());
    }

    /// <summary>
    /// A clock fixed at a chosen instant, so the job imports a known day.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : IClock
    {
        public DateTimeOffset UtcNow => now;
    }

    [Fact]
    public async Task Daily_import_writes_one_row_per_api_with_the_fetched_counts()
    {
        // Taken a second early, so an import row stamped in the same moment still passes the
        // published_at filter.
        var started = DateTime.UtcNow.AddSeconds(-1);
        var day = new DateOnly(2026, 11, 27);
        using var scope = host.Services.CreateScope();
        // At 07:00 UTC on 27 Nov 2026 the job imports that day for each API.
        await ActivatorUtilities.CreateInstance<ScheduleDailyImportsJob>(scope.ServiceProvider,
            new FixedClock(new DateTimeOffset(day.ToDateTime(new TimeOnly(7, 0)), TimeSpan.Zero))).ExecuteAsync(CancellationToken.None);

        // Takes the newest successful import row since the test started. The API name picks the
        // table.
        Task<long?> CountAsync(string api) => host.ScalarAsync<long?>(
            $"select row_count from market_data.{api}_imports where published_at >= $1 and status = 'SUCCESS' order by published_at desc limit 1", started);
        Assert.Equal(StubData.Rows("krx_daily.csv").Count(r => r[0] == "20261127" && r[1] == "005930"), await CountAsync("krx"));
        // The expected windows are 27 Oct to 27 Nov for disclosures and 28 Oct to 27 Nov for
        // orders, both inclusive and compared as yyyyMMdd strings.
        Assert.Equal(StubData.Rows("opendart_disclosures.csv").Count(r => r[0] == "005930" && string.CompareOrdinal(r[3], "20261027") >= 0 && string.CompareOrdinal(r[3], "20261127") <= 0), await CountAsync("opendart"));
        Assert.Equal(StubData.Rows("kis_orders.csv").Count(r => r[0] == "test-account" && string.CompareOrdinal(r[6], "20261028") >= 0 && string.CompareOrdinal(r[6], "20261127") <= 0), await CountAsync("kis"));

        // A replay of an import already recorded for its correlation id and date is a duplicate.
        var replay = new ImportMarketDataCommand("kis", day, correlationId: Guid.NewGuid());
        // The first handling of a new correlation id and date is a real import. Repeating the same
        // command is reported as a duplicate.
        Assert.False((await scope.ServiceProvider.GetRequiredService<ImportMarketDataHandler>().HandleAsync(replay, CancellationToken.None)).isDuplicate);
        Assert.True((await scope.ServiceProvider.GetRequiredService<ImportMarketDataHandler>().HandleAsync(replay, CancellationToken.None)).isDuplicate);
    }

    /// <summary>
    /// With no answer set it throws as a refused connection would. Otherwise it returns the set
    /// answer, and that answer can be swapped between calls.
    /// </summary>
    private sealed class Outage(HttpResponseMessage? answer) : HttpMessageHandler
    {
        public HttpResponseMessage? Answer { get; set; } = answer;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Answer is null ? throw new HttpRequestException("connection refused") : Task.FromResult(Answer);
    }

    [Fact]
    public async Task An_outage_is_an_error_and_is_not_cached_as_data()
    {
        var krxLink = new Outage(new HttpResponseMessage(HttpStatusCode.InternalServerError));
        var krx = new KrxDataService(new HttpClient(krxLink), new MemoryCache(new MemoryCacheOptions()), NullLogger<KrxDataService>.Instance);
        var day = new DateOnly(2025, 3, 3);
        // A 500 from the link must throw instead of returning an empty day.
        await Assert.ThrowsAsync<HttpRequestException>(() => krx.GetDailyOhlcvAsync("005930", day, day, CancellationToken.None));
        krxLink.Answer = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Day(Item("005930", "20250303", 100m))) };
        // The same service, with its cache, now returns the day, which shows the failed call left
        // nothing cached.
        Assert.Equal([100m], (await krx.GetDailyOhlcvAsync("005930", day, day, CancellationToken.None)).Select(b => b.Close).ToList());

        var dart = new OpenDartDataService(new HttpClient(new Outage(null)), new MemoryCache(new MemoryCacheOptions()), NullLogger<OpenDartDataService>.Instance);
        await Assert.ThrowsAsync<HttpRequestException>(() => dart.GetDisclosuresAsync("005930", day, day, CancellationToken.None));

        var kis = new KisDataService(new HttpClient(new Outage(new HttpResponseMessage(HttpStatusCode.InternalServerError))),
            new MemoryCache(new MemoryCacheOptions()), new FixedClock(DateTimeOffset.UtcNow), NullLogger<KisDataService>.Instance);
        await Assert.ThrowsAsync<HttpRequestException>(() => kis.GetTradingOrdersAsync("test-account", day, day, CancellationToken.None));
    }

    /// <summary>
    /// Answers each KRX request by the day in its JSON body's baseDd field.
    /// </summary>
    private sealed class DayAnswers(Func<string, string> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var day = System.Text.Json.JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct)).RootElement.GetProperty("baseDd").GetString()!;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(day), Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// One KRX item with the given close used for open, high and low as well. The other fields are
    /// fixed.
    /// </summary>
    private static string Item(string code, string day, decimal close) =>
        $$"""{"IsuSrtCd":"{{code}}","IsuCd":"x","IsuAbbreve":"x","BasDt":"{{day}}","Clpr":{{close}},"Vs":0,"FltRt":0,"Mkp":{{close}},"Hipr":{{close}},"Lopr":{{close}},"Trqu":5,"Tramt":5}""";

    /// <summary>
    /// Wraps items in a KRX response envelope. The page counts stay at 1 whatever the number of
    /// items.
    /// </summary>
    private static string Day(params string[] items) =>
        """{"Response":{"Header":{"ResultCode":"00","ResultMsg":"OK"},"Body":{"PageNo":1,"PageSize":1,"TotalCount":1,"Items":[""" + string.Join(",", items) + "]}}}";

    [Fact]
    public async Task Parse_keeps_the_asked_instrument_and_skips_a_malformed_day()
    {
        // 3 March has two instruments, 4 March answers HTML instead of JSON, and every other day
        // answers 102.
        var service = new KrxDataService(new HttpClient(new DayAnswers(day => day switch
        {
            "20250303" => Day(Item("005930", day, 100m), Item("000660", day, 900m)),
            "20250304" => "<html>maintenance</html>",
            _ => Day(Item("005930", day, 102m)),
        })), new MemoryCache(new MemoryCacheOptions()), NullLogger<KrxDataService>.Instance);

        var bars = await service.GetDailyOhlcvAsync("005930", new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 5), CancellationToken.None);
        // Only the asked instrument's bars come back, and the malformed day is dropped instead of
        // failing the whole range.
        Assert.Equal([(new DateOnly(2025, 3, 3), 100m), (new DateOnly(2025, 3, 5), 102m)], bars.Select(b => (b.Date, b.Close)).ToList());
    }
}
