/*
 * Checks the plugin's domain rules one at a time, away from HTTP and the store: reading and
 * refusing settings, which order numbers can be carried and how they become store keys, which
 * checkout URLs may be handed to the payer, how payer details are cleaned up for prefill, and how
 * product names, identifiers, refund journals, order records and webhook signatures are written
 * and read. Each test gives edge inputs and asserts either the cleaned value or a refusal, shown
 * as null, false or a thrown exception. Refusals from the settings also name the setting that
 * caused them.
 */
using System.Text;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Tests;

public sealed class SettingsTests
{
    private const string TestKey = "test-key-0123456789";

    private static LemonSqueezySettings Settings(params (string Key, string Value)[] values)
    {
        var map = values.ToDictionary(value => value.Key, value => value.Value);
        // A key that was not supplied yields null, so the settings see it as unset; the ! only
        // quiets the compiler.
        return new LemonSqueezySettings(key => map.GetValueOrDefault(key)!);
    }

    private static LemonSqueezyRejectedException Refused(Action read) => Assert.Throws<LemonSqueezyRejectedException>(read);

    [Fact]
    public void AnAbsentModeIsTestAndAnUnknownOneIsRefused()
    {
        // With no mode set, the mode is Test; the value "Live" is refused as invalid, and the
        // refusal names "mode".
        Assert.Equal(LemonSqueezyMode.Test, Settings().Mode());

        var refused = Refused(() => Settings(("mode", "Live")).Mode());

        Assert.Equal((LemonSqueezyRejection.SettingInvalid, "mode"), (refused.Rejection, refused.Setting));
    }

    [Fact]
    public void AnApiKeyMustBeWellFormedAndNotTheOtherModes()
    {
        // The live key differs from the test key only by a leading space, and it is still refused
        // as the same key; the refusal names live_api_key.
        var same = Refused(() => Settings(("test_api_key", TestKey), ("live_api_key", " " + TestKey)).ApiKey(LemonSqueezyMode.Live));
        var shortKey = Refused(() => Settings(("test_api_key", "short")).ApiKey(LemonSqueezyMode.Test));

        Assert.Equal((LemonSqueezyRejection.SameKeyForBothModes, "live_api_key"), (same.Rejection, same.Setting));
        Assert.Equal(LemonSqueezyRejection.SettingInvalid, shortKey.Rejection);
        Assert.Equal(TestKey, Settings(("test_api_key", TestKey)).ApiKey(LemonSqueezyMode.Test));
    }

    [Fact]
    public void WhitespaceIsAMissingSettingAndAMalformedNumberAnInvalidOne()
    {
        // A value of only spaces counts as missing, while "0101" is present but refused as invalid
        // because of its leading zero.
        var blank = Refused(() => Settings(("test_store_id", "  ")).ConfiguredEnvironment());
        var malformed = Refused(() => Settings(("test_store_id", "0101")).ConfiguredEnvironment());

        Assert.Equal((LemonSqueezyRejection.SettingMissing, "test_store_id"), (blank.Rejection, blank.Setting));
        Assert.Equal((LemonSqueezyRejection.SettingInvalid, "test_store_id"), (malformed.Rejection, malformed.Setting));
        // TryEnvironment gives null instead of throwing when the settings are still incomplete,
        // here with only a store id and a currency set.
        Assert.Null(Settings(("test_store_id", "101"), ("currency", "usd")).TryEnvironment());
    }
}

public sealed class OrderNumberTests
{
    [Theory]
    [InlineData("")]
    [InlineData(" INV-1")]
    [InlineData("INV-1\t")]
    [InlineData("INV\u00011")]
    public void AnOrderNumberThatCannotBeCarriedIsRefused(string orderNumber)
    {
        // An empty order number, one with leading or trailing whitespace, and one with a control
        // character are all refused, and StoreKey throws for them rather than building a key.
        Assert.False(LemonSqueezyOrderLink.IsOrderNumber(orderNumber));
        Assert.Throws<ArgumentException>(() => LemonSqueezyOrderLink.StoreKey(orderNumber));
    }

    [Fact]
    public void AnOrderNumberIsAtMostSixtyFourCharacters()
    {
        // The limit is 64 characters inclusive: 64 nines pass and 65 fail.
        Assert.True(LemonSqueezyOrderLink.IsOrderNumber(new string('9', 64)));
        Assert.False(LemonSqueezyOrderLink.IsOrderNumber(new string('9', 65)));
    }

    [Fact]
    public void StoreKeysAreDigestsThatFallInTheirPartitions()
    {
        // Spaces and non-ASCII letters are allowed here because the key holds a digest: any order
        // number that can be carried becomes a prefix plus 64 lowercase hex digits, and both keys
        // fall under a listed key partition.
        var order = LemonSqueezyOrderLink.StoreKey("INV 1 ü");
        var checkout = LemonSqueezyOrderLink.CheckoutKey("INV 1 ü");

        Assert.Matches("^lsq:order:[0-9a-f]{64}$", order);
        Assert.Matches("^lsq:checkout:[0-9a-f]{64}$", checkout);
        Assert.Contains(LemonSqueezyOrderLink.KeyPartitions, partition => order.StartsWith(partition, StringComparison.Ordinal));
        Assert.Contains(LemonSqueezyOrderLink.KeyPartitions, partition => checkout.StartsWith(partition, StringComparison.Ordinal));
    }
}

public sealed class CheckoutPageTests
{
    [Theory]
    [InlineData("https://shop.lemonsqueezy.com/checkout/custom/1", true)]
    [InlineData("http://shop.lemonsqueezy.com/checkout", false)]
    [InlineData("https://api.lemonsqueezy.com/checkout", false)]
    [InlineData("https://a.b.lemonsqueezy.com/checkout", false)]
    [InlineData("https://lemonsqueezy.com/checkout", false)]
    [InlineData("https://shop.lemonsqueezy.com.evil.example/checkout", false)]
    [InlineData("https://shop.lemonsqueezy.com:8443/checkout", false)]
    [InlineData("https://user@shop.lemonsqueezy.com/checkout", false)]
    [InlineData("/checkout", false)]
    public void OnlyAStoresOwnCheckoutPageIsHandedToThePayer(string url, bool accepted)
    {
        // A URL is accepted only if it is absolute, uses https and the default port, has no user
        // info, and names a single-label store subdomain of lemonsqueezy.com other than api; a
        // host that merely begins with a store domain is refused.
        Assert.Equal(accepted, LemonSqueezyHosts.IsCheckoutUrl(url));
    }
}

public sealed class PrefillTests
{
    [Theory]
    [InlineData(" payer@example.com ", "payer@example.com")]
    [InlineData("@example.com", null)]
    [InlineData("payer@", null)]
    [InlineData("a@b@example.com", null)]
    [InlineData("pay er@example.com", null)]
    [InlineData(null, null)]
    public void TheEmailIsAPlainAddressOrNothing(string? email, string? prefill)
    {
        // The email is trimmed and must have exactly one @ with text on both sides and no inner
        // space; anything else, and null, gives no prefill.
        Assert.Equal(prefill, LemonSqueezyPayerEmails.Prefill(email));
    }

    [Fact]
    public void AnOverlongEmailOrNameIsDroppedWhole()
    {
        // An email of 255 characters is dropped entirely rather than cut; names are kept up to 128
        // characters, and 129 gives null.
        Assert.Null(LemonSqueezyPayerEmails.Prefill(new string('a', 250) + "@b.co"));
        Assert.Null(LemonSqueezyPayerNames.Prefill(new string('a', 129)));
        Assert.Equal(new string('a', 128), LemonSqueezyPayerNames.Prefill(new string('a', 128)));
    }

    [Theory]
    [InlineData("  Ada  Lovelace ", "Ada  Lovelace")]
    [InlineData("Ada\nLovelace", null)]
    [InlineData("   ", null)]
    public void TheNameIsTrimmedAndFreeOfControlCharacters(string name, string? prefill)
    {
        // Only the ends of a name are trimmed, so the inner double space stays; a newline, or a
        // name that is all spaces, gives null.
        Assert.Equal(prefill, LemonSqueezyPayerNames.Prefill(name));
    }

    [Theory]
    [InlineData(" de ", "DE")]
    [InlineData("D1", null)]
    [InlineData("DEU", null)]
    [InlineData("ΔΕ", null)]
    public void TheCountryIsATwoLetterCode(string country, string? prefill)
    {
        // The country is trimmed and upper-cased, and it must be exactly two ASCII letters, so a
        // digit, three letters or Greek letters give null.
        Assert.Equal(prefill, LemonSqueezyBillingCountries.Prefill(country));
    }

    [Theory]
    [InlineData("zh_cn", "zh-CN")]
    [InlineData("PT_br ", "pt")]
    [InlineData("-de", null)]
    [InlineData("xx-YY", null)]
    [InlineData("", null)]
    public void TheLocaleIsOneLemonSqueezyTakesOrItsBaseLanguage(string language, string? locale)
    {
        // An underscore is read as a hyphen, and the region is upper-cased as in "zh-CN"; "PT_br "
        // falls back to its base language "pt", while an empty language, a leading hyphen or an
        // unknown language gives null.
        Assert.Equal(locale, LemonSqueezyLocales.For(language));
    }
}

public sealed class ProductNameTests
{
    [Fact]
    public void ABlankDescriptionFallsBackToTheOrderNumber()
    {
        // A description of only whitespace falls back to the order number, and any other
        // description is trimmed.
        Assert.Equal("INV-1", LemonSqueezyProductNames.For(" \t", "INV-1"));
        Assert.Equal("Hosting", LemonSqueezyProductNames.For(" Hosting ", "INV-1"));
    }

    [Fact]
    public void ALongNameIsCutToAHundredWithoutSplittingASurrogatePair()
    {
        Assert.Equal(new string('x', 100), LemonSqueezyProductNames.For(new string('x', 150), "INV-1"));
        // The cut is made at 100 UTF-16 units. Here the emoji's surrogate pair would fill units
        // 100 and 101, so cutting at 100 would split it; the name stops at 99 instead.
        Assert.Equal(new string('x', 99), LemonSqueezyProductNames.For(new string('x', 99) + "😀tail", "INV-1"));
    }
}

public sealed class IdentifierTests
{
    [Theory]
    [InlineData("3F2504E0-4F89-11D3-9A0C-0305E82C3301", true)]
    [InlineData("3f2504e04f8911d39a0c0305e82c3301", false)]
    [InlineData("{3f2504e0-4f89-11d3-9a0c-0305e82c3301}", false)]
    [InlineData(null, false)]
    public void ACheckoutIdIsAHyphenatedUuid(string? value, bool accepted)
    {
        // Only the 36-character hyphenated UUID form is accepted, in either letter case; the form
        // without hyphens, the braced form and null are refused.
        Assert.Equal(accepted, LemonSqueezyIdentifiers.IsCheckoutId(value));
    }

    [Theory]
    [InlineData("42", 42L)]
    [InlineData("999999999999999999", 999999999999999999L)]
    [InlineData("1000000000000000000", null)]
    [InlineData("05", null)]
    [InlineData("+5", null)]
    [InlineData("٤٢", null)]
    [InlineData("", null)]
    public void ANumberIsAPlainDigitRun(string value, long? number)
    {
        // At most 18 ASCII digits are read, so 19 digits overflow the rule and give null; a
        // leading zero, a sign, non-ASCII digits or an empty string also give null.
        Assert.Equal(number, LemonSqueezyIdentifiers.ReadNumber(value));
    }
}

public sealed class RecordTests
{
    private static readonly LemonSqueezyRefundStart Start = new(LemonSqueezyRefundJournals.RefundKey("R1"), 500, 1500);

    [Fact]
    public void AJournalReadsBackWhatWasWrittenAndNothingElse()
    {
        // A written journal includes its 500 amount between semicolons, and reading is strict:
        // changing case, negating that amount, adding a field or passing null all give null.
        var written = LemonSqueezyRefundJournals.Write(Start);

        Assert.Equal(Start, LemonSqueezyRefundJournals.Read(written));
        Assert.Null(LemonSqueezyRefundJournals.Read(written.ToUpperInvariant()));
        Assert.Null(LemonSqueezyRefundJournals.Read(written.Replace(";500;", ";-500;")));
        Assert.Null(LemonSqueezyRefundJournals.Read(written + ";1"));
        Assert.Null(LemonSqueezyRefundJournals.Read(null));
    }

    [Fact]
    public void ALegacyJournalIsReadOnlyForItsOwnOrder()
    {
        // The legacy layout puts the order id and a semicolon ahead of the journal, and it is read
        // back only when the caller names that same order id.
        var legacy = "42;" + LemonSqueezyRefundJournals.Write(Start);

        Assert.Equal(Start, LemonSqueezyRefundJournals.ReadLegacy(legacy, "42"));
        Assert.Null(LemonSqueezyRefundJournals.ReadLegacy(legacy, "43"));
    }

    [Fact]
    public void AJournalIsKeyedByAWellFormedOrderIdInItsPartition()
    {
        // A journal key is the order id after "lsq:refund:", and its partition list includes one
        // for ids that start with 4; an id with a leading zero throws.
        Assert.Equal("lsq:refund:42", LemonSqueezyRefundJournals.Key("42"));
        Assert.Contains("lsq:refund:4", LemonSqueezyRefundJournals.KeyPartitions);
        Assert.Throws<ArgumentException>(() => LemonSqueezyRefundJournals.Key("042"));
    }

    [Fact]
    public void AnOrderRecordIsAnOrderIdInEitherLayout()
    {
        var legacy = "42;" + LemonSqueezyRefundJournals.Write(Start);

        // An order record is stored as the bare order id, and a legacy journal also reads back as
        // the record of its order; trailing junk or a leading zero gives null.
        Assert.Equal("42", LemonSqueezyOrderRecords.Write(new LemonSqueezyOrderRecord("42")));
        Assert.Equal(new LemonSqueezyOrderRecord("42"), LemonSqueezyOrderRecords.Read("42"));
        Assert.Equal(new LemonSqueezyOrderRecord("42"), LemonSqueezyOrderRecords.Read(legacy));
        Assert.Null(LemonSqueezyOrderRecords.Read("42;junk"));
        Assert.Null(LemonSqueezyOrderRecords.Read("042"));
        Assert.Null(LemonSqueezyOrderRecords.Read(null));
    }
}

public sealed class WebhookSignatureTests
{
    private static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"meta\":{}}");

    [Fact]
    public void OnlyTheLowerCaseHmacOfTheBodyUnderTheSecretIsValid()
    {
        // Only the exact lowercase digest of these body bytes under this secret passes: another
        // secret, one added trailing space, upper case, a 63-character prefix or null all fail.
        var signature = LemonSqueezyWebhookSignature.Compute(Body, "secret");

        Assert.True(LemonSqueezyWebhookSignature.IsValid(Body, signature, "secret"));
        Assert.False(LemonSqueezyWebhookSignature.IsValid(Body, signature, "other"));
        Assert.False(LemonSqueezyWebhookSignature.IsValid(Body.Append((byte)' ').ToArray(), signature, "secret"));
        Assert.False(LemonSqueezyWebhookSignature.IsValid(Body, signature.ToUpperInvariant(), "secret"));
        Assert.False(LemonSqueezyWebhookSignature.IsValid(Body, signature[..63], "secret"));
        Assert.False(LemonSqueezyWebhookSignature.IsValid(Body, null, "secret"));
    }
}
