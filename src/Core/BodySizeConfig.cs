/*
 * Default size bounds and per-0.1 health and speed steps, which BodySize reads.
 */
namespace IxdeTo.Core;

public class BodySizeConfig
{
    public bool Enabled = true;
    public float MinSize = 0.9f;
    public float MaxSize = 1.1f;
    public float HealthPerTenth = 2f;
    public float SpeedPerTenth = 0.06f;
}
