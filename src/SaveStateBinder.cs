using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

/// <summary>
/// Lets BinaryFormatter read only the types a save state or the history file holds: the parts
/// SaveState writes, what the chips' GetSaveState returns and the history lists. Any other type
/// named in the file stops the read before an object of it is made.
/// </summary>
public class SaveStateBinder : SerializationBinder
{
    static readonly Dictionary<string, Type> allowed = new Type[]
    {
        typeof(MasterExecutor.SaveStateMaster), typeof(CPU65c816.SaveState65816), typeof(CPUSPC700.SaveStateSPC700),
        typeof(SNESPPU.PPUParams), typeof(DSPAudio.SaveStateData), typeof(MSU1.MSU1Save),
        typeof(GSU.GSUSaveState), typeof(DSP1.DSP1SaveState), typeof(SDD1.SDD1SaveState),
        typeof(MasterExecutor.MemoryStateHistory), typeof(MasterExecutor.MemoryStateGroup), typeof(MasterExecutor.SNESMemoryState),
        typeof(List<MasterExecutor.MemoryStateGroup>), typeof(List<MasterExecutor.SNESMemoryState>)
    }.ToDictionary(t => t.FullName);

    public override Type BindToType(string assemblyName, string typeName)
    {
        if (!allowed.TryGetValue(typeName, out Type type))
        {
            throw new SerializationException("Not a save state type: " + typeName);
        }
        return type;
    }
}
