// Post-build weaver of the Netcode stand-in (plays the part of Unity's RPC code generation).
// Usage: NetcodeWeaver <assembly.dll>
// Each instance method marked [Unity.Netcode.ServerRpc] or [Unity.Netcode.ClientRpc] gets this prologue:
//     if (!Unity.Netcode.NetworkBehaviour.__rpc_prologue(this, "<Declaring.Type>::<Method>", new object[] { args... })) return;
// The runtime decides whether the call runs here, is sent to the other side, or both. The assembly is marked
// once woven, so running the weaver again on it changes nothing.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace NetcodeWeaver
{
    static class Program
    {
        const string MarkerNamespace = "Unity.Netcode.Woven";
        const string MarkerName = "__RpcWoven";

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: NetcodeWeaver <assembly.dll>");
                return 2;
            }

            string path = args[0];
            try
            {
                return Weave(path);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(path + ": error NCW001: weaving failed: " + e);
                return 1;
            }
        }

        static int Weave(string path)
        {
            string pdb = Path.ChangeExtension(path, ".pdb");
            bool withSymbols = File.Exists(pdb);
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var readerParameters = new ReaderParameters
            {
                InMemory = true,
                ReadSymbols = withSymbols,
                AssemblyResolver = resolver
            };

            using (var module = ModuleDefinition.ReadModule(path, readerParameters))
            {
                if (module.Types.Any(t => t.Namespace == MarkerNamespace && t.Name == MarkerName))
                {
                    Console.WriteLine("NetcodeWeaver: " + Path.GetFileName(path) + " already woven");
                    return 0;
                }

                var netcode = module.AssemblyReferences.FirstOrDefault(r => r.Name == "Unity.Netcode");
                int woven = 0;
                if (netcode != null)
                {
                    var prologue = PrologueReference(module, netcode);
                    foreach (var type in module.GetTypes().ToList())
                    {
                        foreach (var method in type.Methods)
                        {
                            // Only the attribute is checked here; Unity's Netcode code generation
                            // also rejects a method whose name does not end in ServerRpc or
                            // ClientRpc, which this weaver never tests.
                            if (!IsRpc(method)) continue;
                            if (method.IsStatic || !method.HasBody || method.ReturnType.MetadataType != MetadataType.Void
                                || method.HasGenericParameters || type.HasGenericParameters
                                || method.Parameters.Any(p => p.ParameterType.IsByReference))
                            {
                                // Unity's Netcode code generation stops the build with an error
                                // for a static, generic or non-void RPC, while this weaver only
                                // warns and leaves the method as an ordinary call.
                                Console.Error.WriteLine(path + ": warning NCW002: " + method.FullName
                                    + " cannot be an RPC (must be a non-generic instance void method without ref parameters); left as is.");
                                continue;
                            }

                            InsertPrologue(module, method, prologue);
                            woven++;
                        }
                    }
                }

                module.Types.Add(new TypeDefinition(MarkerNamespace, MarkerName,
                    TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
                module.Write(path, new WriterParameters { WriteSymbols = withSymbols });
                Console.WriteLine("NetcodeWeaver: " + Path.GetFileName(path) + ": " + woven + " RPC methods woven");
            }

            return 0;
        }

        static bool IsRpc(MethodDefinition method)
        {
            return method.HasCustomAttributes && method.CustomAttributes.Any(a =>
                a.AttributeType.FullName == "Unity.Netcode.ServerRpcAttribute"
                || a.AttributeType.FullName == "Unity.Netcode.ClientRpcAttribute");
        }

        static MethodReference PrologueReference(ModuleDefinition module, AssemblyNameReference netcode)
        {
            var behaviour = new TypeReference("Unity.Netcode", "NetworkBehaviour", module, netcode);
            var prologue = new MethodReference("__rpc_prologue", module.TypeSystem.Boolean, behaviour) { HasThis = false };
            prologue.Parameters.Add(new ParameterDefinition(module.TypeSystem.Object));
            prologue.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            prologue.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
            return prologue;
        }

        static void InsertPrologue(ModuleDefinition module, MethodDefinition method, MethodReference prologue)
        {
            var body = method.Body;
            body.SimplifyMacros();
            var il = body.GetILProcessor();
            var first = body.Instructions[0];
            string key = method.DeclaringType.FullName.Replace('/', '+') + "::" + method.Name;

            var code = new System.Collections.Generic.List<Instruction>
            {
                il.Create(OpCodes.Ldarg_0),
                il.Create(OpCodes.Ldstr, key),
                il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
                il.Create(OpCodes.Newarr, module.TypeSystem.Object)
            };
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                var p = method.Parameters[i];
                code.Add(il.Create(OpCodes.Dup));
                code.Add(il.Create(OpCodes.Ldc_I4, i));
                code.Add(il.Create(OpCodes.Ldarg, p));
                if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter)
                    code.Add(il.Create(OpCodes.Box, p.ParameterType));
                code.Add(il.Create(OpCodes.Stelem_Ref));
            }
            code.Add(il.Create(OpCodes.Call, prologue));
            code.Add(il.Create(OpCodes.Brtrue, first));
            code.Add(il.Create(OpCodes.Ret));

            foreach (var instruction in code) il.InsertBefore(first, instruction);
            body.OptimizeMacros();
        }
    }
}
