/*
 * Pairs one interval with a list of tuples, each a value-with-limit and its residual noise.
 */
using PelroLix;

namespace TorvaVia.Core.Models;

public record LiveIntervalData(Interval Interval, List<(ValueWithLimit value, decimal residualNoise)> Values);
