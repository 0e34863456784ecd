/*
 * A list of ValueWithLimit entries; Default builds a new profile with three unlimited specs on
 * every read.
 */
namespace PelroLix;

public record ValueProfile(List<ValueWithLimit> Values)
{
  public ValueProfile()
    : this([]) { }

  public static ValueProfile Default =>
    new(
      [
        new ValueWithLimit("Leq_A_1", null, null, null),
        new ValueWithLimit("Leq_A_60", null, null, null),
        new ValueWithLimit("MaxF_A_1", null, null, null),
      ]
    );
}
