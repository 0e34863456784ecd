/*
 * Gives a ValueProfile an id and a name, and flags whether it is built in.
 */
namespace PelroLix;

public record ValueProfileTemplate(Guid Id, string Name, bool IsBuiltIn, ValueProfile ValueProfile);
