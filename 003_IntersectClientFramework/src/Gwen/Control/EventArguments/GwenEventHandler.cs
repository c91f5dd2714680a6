namespace Intersect.Client.Framework.Gwen.Control.EventArguments;

/// <summary>The handler of every control event: the control that raised it, and its arguments.</summary>
public delegate void GwenEventHandler<in T>(Base sender, T arguments) where T : EventArgs;
