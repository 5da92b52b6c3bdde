/*
 * Declares the variant options for three games: VarianteBasquet, VarianteCombate and
 * VarianteEstelas.
 */
namespace TaldaLia
{
    internal enum VarianteBasquet
    {
        Clasico, Contrarreloj, Precision, AroEstrecho, Viento, Rachas
    }

    internal enum VarianteCombate
    {
        Clasico, Rafaga, Tactico, Aula
    }

    internal enum VarianteEstelas
    {
        Clasico, Turbo, Barreras
    }
}
