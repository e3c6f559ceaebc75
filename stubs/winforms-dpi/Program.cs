// Stand-in for the Windows host: gives Mono's System.Windows.Forms the .NET 4.7
// DPI members that it lacks (Control.DeviceDpi, Control.DpiChangedAfterParent,
// Form.DpiChanged, Form.OnDpiChanged, DpiChangedEventArgs, DpiChangedEventHandler),
// so that an assembly built against the net48 reference assemblies loads on Linux.
// Usage: winforms-dpi <input System.Windows.Forms.dll> <output System.Windows.Forms.dll>
// DPI is always 96 and the DPI events are never raised.
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Program
{
    static ModuleDefinition module;

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: winforms-dpi <input.dll> <output.dll>");
            return 2;
        }
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(args[0])));
        module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { AssemblyResolver = resolver, InMemory = true });
        TypeDefinition control = module.GetType("System.Windows.Forms.Control");
        TypeDefinition form = module.GetType("System.Windows.Forms.Form");
        if (module.GetType("System.Windows.Forms.DpiChangedEventArgs") != null)
        {
            Console.Error.WriteLine("already patched: " + args[0]);
            return 1;
        }

        // Types from other assemblies; the scopes are taken from existing references.
        TypeSystem ts = module.TypeSystem;
        TypeReference eventHandler = External("mscorlib", "System", "EventHandler", false);
        TypeReference rectangle = External("System.Drawing", "System.Drawing", "Rectangle", true);
        TypeReference cancelArgs = External("System", "System.ComponentModel", "CancelEventArgs", false);

        // public class DpiChangedEventArgs : CancelEventArgs
        var args_ = new TypeDefinition("System.Windows.Forms", "DpiChangedEventArgs",
            TypeAttributes.Public | TypeAttributes.BeforeFieldInit, cancelArgs);
        module.Types.Add(args_);
        MethodDefinition ctor = Method(args_, ".ctor", ts.Void, MethodAttributes.Assembly | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName);
        ILProcessor il = ctor.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, new MethodReference(".ctor", ts.Void, cancelArgs) { HasThis = true });
        il.Emit(OpCodes.Ret);
        Property(args_, "DeviceDpiOld", ts.Int32, OpCodes.Ldc_I4, 96);
        Property(args_, "DeviceDpiNew", ts.Int32, OpCodes.Ldc_I4, 96);
        Property(args_, "SuggestedRectangle", rectangle, OpCodes.Ldsfld, new FieldReference("Empty", rectangle, rectangle));

        // public delegate void DpiChangedEventHandler(object sender, DpiChangedEventArgs e)
        var handler = new TypeDefinition("System.Windows.Forms", "DpiChangedEventHandler",
            TypeAttributes.Public | TypeAttributes.Sealed, External("mscorlib", "System", "MulticastDelegate", false));
        module.Types.Add(handler);
        const MethodAttributes slot = MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.NewSlot;
        Runtime(Method(handler, ".ctor", ts.Void, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
            ("object", ts.Object), ("method", ts.IntPtr)));
        Runtime(Method(handler, "Invoke", ts.Void, slot, ("sender", ts.Object), ("e", args_)));
        Runtime(Method(handler, "BeginInvoke", External("mscorlib", "System", "IAsyncResult", false), slot,
            ("sender", ts.Object), ("e", args_), ("callback", External("mscorlib", "System", "AsyncCallback", false)), ("object", ts.Object)));
        Runtime(Method(handler, "EndInvoke", ts.Void, slot, ("result", External("mscorlib", "System", "IAsyncResult", false))));

        // Control: DeviceDpi and DpiChangedAfterParent; Form: DpiChanged and OnDpiChanged.
        Property(control, "DeviceDpi", ts.Int32, OpCodes.Ldc_I4, 96);
        Event(control, "DpiChangedAfterParent", eventHandler);
        Event(form, "DpiChanged", handler);
        MethodDefinition onDpiChanged = Method(form, "OnDpiChanged", ts.Void,
            MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.NewSlot, ("e", args_));
        onDpiChanged.Body.GetILProcessor().Emit(OpCodes.Ret);

        // Mono does not verify strong names; the public key stays so that references still bind.
        module.Attributes &= ~ModuleAttributes.StrongNameSigned;
        module.Write(args[1]);
        Console.WriteLine("wrote " + args[1]);
        return 0;
    }

    // A reference to a type in another assembly that this module already references.
    static TypeReference External(string assembly, string ns, string name, bool valueType)
    {
        foreach (AssemblyNameReference reference in module.AssemblyReferences)
            if (reference.Name == assembly)
                return new TypeReference(ns, name, module, reference, valueType);
        throw new InvalidOperationException("no reference to " + assembly);
    }

    static MethodDefinition Method(TypeDefinition type, string name, TypeReference returns, MethodAttributes attributes,
        params (string Name, TypeReference Type)[] parameters)
    {
        var method = new MethodDefinition(name, attributes, returns);
        foreach (var p in parameters)
            method.Parameters.Add(new ParameterDefinition(p.Name, ParameterAttributes.None, p.Type));
        type.Methods.Add(method);
        return method;
    }

    static void Runtime(MethodDefinition method)
    {
        method.ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed;
    }

    // public T Name { get { <load>; return; } }
    static void Property(TypeDefinition type, string name, TypeReference propertyType, OpCode load, object operand)
    {
        MethodDefinition getter = Method(type, "get_" + name, propertyType,
            MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName);
        ILProcessor il = getter.Body.GetILProcessor();
        if (operand is int value) il.Emit(load, value); else il.Emit(load, (FieldReference)operand);
        il.Emit(OpCodes.Ret);
        var property = new PropertyDefinition(name, PropertyAttributes.None, propertyType) { GetMethod = getter };
        type.Properties.Add(property);
    }

    // public event T Name with add/remove accessors that do nothing.
    static void Event(TypeDefinition type, string name, TypeReference handlerType)
    {
        var ev = new EventDefinition(name, EventAttributes.None, handlerType);
        foreach (string prefix in new[] { "add_", "remove_" })
        {
            MethodDefinition accessor = Method(type, prefix + name, module.TypeSystem.Void,
                MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, ("value", handlerType));
            accessor.Body.GetILProcessor().Emit(OpCodes.Ret);
            if (prefix == "add_") ev.AddMethod = accessor; else ev.RemoveMethod = accessor;
        }
        type.Events.Add(ev);
    }
}
