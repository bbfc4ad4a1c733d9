/*
 * Bundles a compiled controller with its enabled and active flags, port names and a message.
 */
namespace BoucleEnScene.Core.Control;

public sealed record ControllerStatus(
    CompiledController Controller,
    bool Enabled,
    bool Active,
    string InputPort,
    string OutputPort,
    string Message);
