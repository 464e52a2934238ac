// Stand-in for Mirror's weaver: puts a prologue in each [Command] and [ClientRpc] method of the compiled game,
//     if (NetworkBehaviour.CallRemote(this, isRpc, "Method", new object[] { args })) return;
// so that the call goes over the network where Mirror would send it. A woven assembly is left as it is.
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

using ModuleDefinition module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true });
bool changed = false;
foreach (MethodDefinition method in module.Types.SelectMany(t => t.Methods))
{
    CustomAttribute attribute = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName is "Mirror.CommandAttribute" or "Mirror.ClientRpcAttribute");
    if (attribute == null || method.Body.Instructions.Any(i => i.Operand is MethodReference { Name: "CallRemote" })) continue;

    TypeReference behaviour = new TypeReference("Mirror", "NetworkBehaviour", module, attribute.AttributeType.Scope);
    MethodReference callRemote = new MethodReference("CallRemote", module.TypeSystem.Boolean, behaviour);
    foreach (TypeReference type in new[] { behaviour, module.TypeSystem.Boolean, module.TypeSystem.String, new ArrayType(module.TypeSystem.Object) })
    {
        callRemote.Parameters.Add(new ParameterDefinition(type));
    }

    ILProcessor il = method.Body.GetILProcessor();
    Instruction body = method.Body.Instructions[0];
    void Emit(Instruction instruction) => il.InsertBefore(body, instruction);
    Emit(il.Create(OpCodes.Ldarg_0));
    Emit(il.Create(attribute.AttributeType.Name == "ClientRpcAttribute" ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
    Emit(il.Create(OpCodes.Ldstr, method.Name));
    Emit(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
    Emit(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
    foreach (ParameterDefinition parameter in method.Parameters)
    {
        Emit(il.Create(OpCodes.Dup));
        Emit(il.Create(OpCodes.Ldc_I4, parameter.Index));
        Emit(il.Create(OpCodes.Ldarg, parameter));
        if (parameter.ParameterType.IsValueType) Emit(il.Create(OpCodes.Box, parameter.ParameterType));
        Emit(il.Create(OpCodes.Stelem_Ref));
    }
    Emit(il.Create(OpCodes.Call, callRemote));
    Emit(il.Create(OpCodes.Brfalse, body));
    Emit(il.Create(OpCodes.Ret));
    changed = true;
}
if (changed) module.Write();
