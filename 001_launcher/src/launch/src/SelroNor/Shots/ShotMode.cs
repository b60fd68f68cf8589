namespace SelroNor.Shots;

public static class ShotMode
{
    public static int Run(LaunchOptions options) => 2;
}
