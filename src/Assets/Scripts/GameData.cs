/// <summary>
/// Static state that Program.Setup fills from the command-line arguments; server and client runs
/// each set different fields.
/// </summary>
public static class GameData
{
    public static string user_id;
    public static bool isMaster;
    public static bool isDev;
    public static string address;
    public static BetData betData;
}

[System.Serializable]
public class BetData
{
    public int id;
    public string owner;
    public string joiner;
    public string owner_id;
    public string joiner_id;
    public double wager;
}
