/*
 * Holds one error message with its number, text and affected file.
 */
namespace VallaVel
{
    public sealed record Meldung(Fehlernummer Nummer, string Text, string Datei);
}
