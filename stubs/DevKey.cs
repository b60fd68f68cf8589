// Stand-in: the development signing key of the release store. Its public half is the "dev-1" key that
// ReleaseConfig.EngineTrustedKeys() builds into the launcher; a real store signs with a key kept off every machine.
using System.Security.Cryptography;

namespace Valvalix.Stubs;

public static class DevKey
{
    public const string KeyId = "dev-1";

    const string Pem = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgV8KFeTCoCe76Mch+
        JyXw7CLSn+aoxBmYSCm1X2rHho6hRANCAATqwBhJog7lqZWjSFK4MWZMXqbGxZHg
        Oss20AkhK86LumakEoEx2QfMiRx3QoA/9kUGC47691pKIWa9XJyrO/I8
        -----END PRIVATE KEY-----
        """;

    public static ECDsa Load()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(Pem);
        return key;
    }
}
