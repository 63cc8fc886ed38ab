// Build-time IL weaver for the Netcode stand-in: gives each [Rpc] method of a NetworkBehaviour a prologue that sends the call to its targets.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

// Usage: NetcodeWeaver <assembly.dll> [reference directories...]. Rewrites the assembly in place; a woven assembly is left untouched.
// Each [Rpc] method starts with: if (!this.__RpcExecuting()) { this.__SendRpc("Name", new object[] { args... }); return; }
static class Weaver
{
    const string Behaviour = "Unity.Netcode.NetworkBehaviour", Rpc = "Unity.Netcode.RpcAttribute";

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: NetcodeWeaver <assembly> [reference dirs]"); return 2; }
        string path = Path.GetFullPath(args[0]), pdb = Path.ChangeExtension(path, ".pdb");
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(path));
        foreach (string dir in args.Skip(1)) resolver.AddSearchDirectory(dir);
        bool symbols = File.Exists(pdb);
        using (var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { InMemory = true, AssemblyResolver = resolver, ReadSymbols = symbols }))
        {
            ModuleDefinition module = assembly.MainModule;
            int woven = 0;
            foreach (TypeDefinition type in module.GetTypes())
            {
                TypeReference behaviour = BehaviourBase(type);
                if (behaviour == null) continue;
                foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody && m.CustomAttributes.Any(a => a.AttributeType.FullName == Rpc)).ToList())
                {
                    if (method.IsStatic || method.HasGenericParameters || method.ReturnType.MetadataType != MetadataType.Void || method.Parameters.Any(p => p.ParameterType.IsByReference))
                    { Console.Error.WriteLine($"{path}: error NW001: RPC {type.FullName}.{method.Name} must be a void instance method without ref/out or generic parameters"); return 1; }
                    if (Weave(module, behaviour, method)) woven++;
                }
            }
            if (woven == 0) return 0;
            assembly.Write(path, new WriterParameters { WriteSymbols = symbols });
            Console.WriteLine($"NetcodeWeaver: {woven} RPC method(s) woven in {Path.GetFileName(path)}");
        }
        return 0;
    }

    // The NetworkBehaviour reference in the type's base chain, or null.
    static TypeReference BehaviourBase(TypeDefinition type)
    {
        for (TypeReference b = type.BaseType; b != null;)
        {
            if (b.FullName == Behaviour) return b;
            try { b = b.Resolve()?.BaseType; } catch (AssemblyResolutionException) { return null; }
        }
        return null;
    }

    static bool Weave(ModuleDefinition module, TypeReference behaviour, MethodDefinition method)
    {
        var executing = new MethodReference("__RpcExecuting", module.TypeSystem.Boolean, behaviour) { HasThis = true };
        var send = new MethodReference("__SendRpc", module.TypeSystem.Void, behaviour) { HasThis = true };
        send.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
        send.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
        MethodBody body = method.Body;
        var code = body.Instructions;
        if (code.Count > 1 && code[1].OpCode == OpCodes.Call && code[1].Operand is MethodReference m && m.Name == executing.Name) return false;
        body.SimplifyMacros();
        ILProcessor il = body.GetILProcessor();
        Instruction first = code[0];
        void Emit(Instruction i) => il.InsertBefore(first, i);
        Emit(il.Create(OpCodes.Ldarg_0));
        Emit(il.Create(OpCodes.Call, module.ImportReference(executing)));
        Emit(il.Create(OpCodes.Brtrue, first));
        Emit(il.Create(OpCodes.Ldarg_0));
        // The call is sent as the method's name plus its arguments boxed into an object array;
        // Netcode's own generated RPC code instead writes each argument into a serialization
        // buffer and identifies the RPC by a hash, not by name.
        Emit(il.Create(OpCodes.Ldstr, method.Name));
        Emit(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
        Emit(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
        for (int i = 0; i < method.Parameters.Count; i++)
        {
            ParameterDefinition p = method.Parameters[i];
            Emit(il.Create(OpCodes.Dup));
            Emit(il.Create(OpCodes.Ldc_I4, i));
            Emit(il.Create(OpCodes.Ldarg, p));
            if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) Emit(il.Create(OpCodes.Box, p.ParameterType));
            Emit(il.Create(OpCodes.Stelem_Ref));
        }
        Emit(il.Create(OpCodes.Call, module.ImportReference(send)));
        Emit(il.Create(OpCodes.Ret));
        body.OptimizeMacros();
        return true;
    }
}
