/*
 * Lists which measured-value combination a sensor has enabled, or none.
 */
namespace DrabeLix.SensorInterface;

public enum EnabledMeasureValues
{
  NONE,
  FTI,
  TI,
  I,
  F,
  T
}
