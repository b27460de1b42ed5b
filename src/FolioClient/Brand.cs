/*
 * Holds the fixed text and the fixture address that the form and the fault dialog read. Nothing
 * here changes after the type is first used.
 */
namespace FolioClient;

internal static class Brand
{
    public const string ProductName = "MivaRia";
    public const string Version = "0.1.0";
    public const string Company = "PelraNor Technologies LLC";
    public const string Qualifier = "Tester build — fixture instance, sample data only; the " +
                                    "production service is not reachable from this build";

    /// <summary>
    /// Read once, when the type is first used. A non-empty FOLIO_FIXTURE_URL wins, and an unset or
    /// empty variable falls back to the built-in address.
    /// </summary>
    public static readonly string FixtureUrl =
        System.Environment.GetEnvironmentVariable("FOLIO_FIXTURE_URL") is { Length: > 0 } url
            ? url
            : "https://fixture-portal.example/folio-fixture/";
    public const string FixtureHost = "fixture-portal.example";

    public const string UnsignedNote = "UNSIGNED build (the firm's code-signing route is an owner " +
                                       "sitting item); Windows SmartScreen will warn on first run.";
}
