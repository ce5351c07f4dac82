using System.Collections.Generic;
using Fody;

public class ModuleWeaver : BaseModuleWeaver
{
    public override void Execute()
    {
    }

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield break;
    }
}
