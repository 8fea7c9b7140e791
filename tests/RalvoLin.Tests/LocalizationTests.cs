/*
 * Points Loc at the built Localization tables. Checks English translation with formatting, French
 * falling back to English, untranslated text formatted from its source, and Loc.In reading one
 * language without switching. Finally restores Simplified Chinese.
 */
using Xunit;

namespace RalvoLin.Tests;

public sealed class LocalizationTests
{
    [Fact]
    public void EnglishTableTranslatesAndIsEveryOtherLanguagesFallback()
    {
        Loc.TableDirectory = Path.Combine(AppContext.BaseDirectory, "Localization");
        try
        {
            Loc.Use(AppLanguage.English);
            Assert.Equal("Cleaned 3 items, 1 MB freed.", Loc.L("已清理 {0} 项，释放 {1}。", 3, "1 MB"));
            Assert.Equal("Welcome to RalvoLin", Loc.L("欢迎使用 RalvoLin"));
            Loc.Use(AppLanguage.French);
            Assert.Equal("Recycle Bin", Loc.L("回收站"));
            Assert.Equal("没有翻译的 2", Loc.L("没有翻译的 {0}", 2));
            Assert.Equal("回收站", Loc.In(AppLanguage.SimplifiedChinese, "回收站"));
        }
        finally
        {
            Loc.Use(AppLanguage.SimplifiedChinese);
        }
    }
}
