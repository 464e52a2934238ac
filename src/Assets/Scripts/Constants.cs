public static class Constants
{
    public const string VALIDATOR_URL_DEV = "http://localhost:5080/";
    // No production validator is known here: set its base URL, ending in "/", before a production build.
    public const string VALIDATOR_URL_PROD = "";
}
