using System.Text.Json;

namespace Valvalix.Patch;

public static class Brand
{
    public static BrandInfo LoadDefault() =>
        LoadFromAssembly(typeof(Brand).Assembly, "brand/default.json");

    public static BrandInfo LoadFromAssembly(System.Reflection.Assembly asm, string resourceName)
    {
        using var s = asm.GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException($"Missing embedded brand resource '{resourceName}' in {asm.GetName().Name}.");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return BrandInfo.Parse(ms.ToArray());
    }

    public static BrandInfo Current { get; set; } = LoadDefault();
}
