using System.Runtime.CompilerServices;

namespace KitConverter.Tests;

static class Inicio
{
    // Antes de qualquer teste: a pasta de dados do programa (ApplicationData, no Linux
    // XDG_CONFIG_HOME) vai para uma pasta temporária, nunca a do usuário.
    [ModuleInitializer]
    internal static void PastaDeDados()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "kc-testes-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(pasta, true);
    }
}
