using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>Retry candidates for a wiki search that found nothing.</summary>
public class SearchKeywordTests
{
    [Fact]
    public void BrandYearAndTrimWordsAreStrippedDownToTheModel()
    {
        Assert.Equal(new[] { "아이나비 현대 그랜저 하이브리드", "그랜저", "아이나비", "현대", "하이브리드" },
            SearchKeywordCleaner.Candidates("아이나비 2025 현대 그랜저 하이브리드"));
    }

    [Fact]
    public void EdgeKeywordsKeepGluedYearsAndNeverRepeatTheKeyword()
    {
        Assert.Empty(SearchKeywordCleaner.Candidates("  "));
        Assert.Empty(SearchKeywordCleaner.Candidates(null!));
        // One chunk only: every candidate would be the keyword itself.
        Assert.Empty(SearchKeywordCleaner.Candidates("그랜저"));
        // All noise: stripping would leave nothing, so only the chunks remain.
        Assert.Equal(new[] { "현대", "기아" }, SearchKeywordCleaner.Candidates("현대 기아"));
        // A year glued to letters is part of the model name; a free-standing one is not.
        Assert.Equal(new[] { "아틀란 GX2020", "GX2020", "아틀란" }, SearchKeywordCleaner.Candidates("아틀란 GX2020 2021"));
        // One-letter chunks are too short to be a candidate.
        Assert.Equal(new[] { "K 쏘렌토", "쏘렌토", "더뉴" }, SearchKeywordCleaner.Candidates("K 쏘렌토 더뉴"));
    }
}
