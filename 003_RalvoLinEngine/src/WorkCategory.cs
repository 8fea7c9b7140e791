/*
 * Enumeration of five work categories, numbered from DevCaches at zero to Media at four.
 */
namespace RalvoLin.Engine;

public enum WorkCategory
{
    DevCaches, DevDependencies, Simulators, Logs, Media,
}
