using System.Collections.Generic;

namespace Belvodex.Hot;

/// <summary>The module's half of the contract. The chassis's half is HotHost.</summary>
public interface IHotModule {
    /// <summary>Builds the module's content again, from nothing.</summary>
    void Load(HotHost host);

    /// <summary>What this module left behind, as name to category.</summary>
    Dictionary<string, string> Unload();
}
