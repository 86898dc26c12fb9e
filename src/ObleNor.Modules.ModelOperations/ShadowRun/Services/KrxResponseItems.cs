using System.Collections.Generic;

namespace ObleNor.Modules.ModelOperations.ShadowRun.Services;

public sealed record Header(string ResultCode, string ResultMsg);

/// <summary>
/// Items holds only the rows of this page, not every row counted in TotalCount.
/// </summary>
public sealed record Body(
    int PageNo,
    int PageSize,
    int TotalCount,
    List<PriceItem> Items
);

/// <summary>
/// Prices are decimal so amounts stay exact; volume and trading value are long because they can
/// exceed the int range.
/// </summary>
public sealed record PriceItem(
    string IsuSrtCd,        // 종목단축코드 (Ticker/Symbol)
    string IsuCd,           // 종목코드 (표준코드)
    string IsuAbbreve,      // 종목약명 (CompanyName)
    string BasDt,           // 주가일자 (PriceDate - YYYYMMDD)
    decimal Clpr,           // 종가 (ClosePrice)
    int Vs,                 // 대비 (전일대비)
    decimal FltRt,          // 등락률
    decimal Mkp,            // 시가 (OpenPrice)
    decimal Hipr,           // 고가 (HighPrice)
    decimal Lopr,           // 저가 (LowPrice)
    long Trqu,              // 거래량 (Volume)
    long Tramt              // 거래대금 (TradingValue)
);


public sealed record KrxMarketCalendarResponse(Response CalendarResponse);

public sealed record CalendarBody(List<HolidayItem> Items);


public sealed record HolidayItem(
    string BasDt,
    string BzopCd,
    string ClsRson
);
