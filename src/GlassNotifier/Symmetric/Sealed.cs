namespace GlassNotifier.Symmetric;
