// Stand-in for the ReactiveUI.Fody weaver (not served): each [Reactive] auto-property of a class that implements
// ReactiveUI.IReactiveObject gets the setter `this.RaiseAndSetIfChanged(ref <backing field>, value, "Name")`.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    private const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    public override void Execute()
    {
        MethodReference raiseAndSetIfChanged = null;

        foreach (var type in ModuleDefinition.GetTypes())
        {
            foreach (var property in type.Properties.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttributeName)))
            {
                if (!ImplementsReactiveObject(type))
                {
                    // Only reactive objects can raise PropertyChanged: the attribute is left without effect elsewhere
                    continue;
                }

                var field = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
                if (field == null || property.SetMethod == null)
                {
                    throw new WeavingException($"{type.FullName}.{property.Name} is [Reactive], but no auto-property with a setter");
                }

                raiseAndSetIfChanged ??= FindRaiseAndSetIfChanged();
                WeaveSetter(type, property, field, raiseAndSetIfChanged);
                WriteInfo($"ReactiveUI.Fody: {type.FullName}.{property.Name} raises PropertyChanged");
            }
        }
    }

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield break;
    }

    private bool ImplementsReactiveObject(TypeDefinition type)
    {
        for (var current = type; current != null; current = current.BaseType?.Resolve())
        {
            if (current.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
            {
                return true;
            }
        }

        return false;
    }

    private MethodReference FindRaiseAndSetIfChanged()
    {
        var reactiveUi = ModuleDefinition.AssemblyReferences.FirstOrDefault(r => r.Name == "ReactiveUI")
            ?? throw new WeavingException("[Reactive] is used, but the assembly does not reference ReactiveUI");
        var extensions = ModuleDefinition.AssemblyResolver.Resolve(reactiveUi).MainModule.GetType("ReactiveUI.IReactiveObjectExtensions");
        var method = extensions.Methods.Single(m => m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4);
        return ModuleDefinition.ImportReference(method);
    }

    private static void WeaveSetter(TypeDefinition type, PropertyDefinition property, FieldDefinition field, MethodReference raiseAndSetIfChanged)
    {
        var call = new GenericInstanceMethod(raiseAndSetIfChanged);
        call.GenericArguments.Add(type);
        call.GenericArguments.Add(property.PropertyType);

        var setter = property.SetMethod;
        setter.Body.Instructions.Clear();
        setter.Body.Variables.Clear();
        setter.Body.ExceptionHandlers.Clear();
        setter.DebugInformation.SequencePoints.Clear();

        var il = setter.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldflda, field);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldstr, property.Name);
        il.Emit(OpCodes.Call, call);
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ret);
    }
}
