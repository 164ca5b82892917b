// Stand-in for the game's network protocol classes (global namespace): the server packet and the entity despawn packet.

public class Packet_Server
{
    public int Id;
    public Packet_EntityDespawn EntityDespawn;
}

public class Packet_EntityDespawn
{
    public long[] EntityId;
    public int[] DespawnReason;
    public int[] DeathDamageSource;

    public void SetEntityId(long[] value) { EntityId = value; }
    public void SetDespawnReason(int[] value) { DespawnReason = value; }
    public void SetDeathDamageSource(int[] value) { DeathDamageSource = value; }
}
