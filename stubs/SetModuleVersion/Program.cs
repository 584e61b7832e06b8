// Build step for the stand-in game assembly (stubs/Game): the plug-in's Awake only runs against the
// game build whose module version id is b3cf4adf-0876-4019-8324-77f50fd4f5af, and the stand-in
// stands for that build, so after each compile this rewrites the assembly's module version id.
// Usage: SetModuleVersion ASSEMBLY GUID
using System;
using Mono.Cecil;

using var module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true });
module.Mvid = Guid.Parse(args[1]);
module.Write();
