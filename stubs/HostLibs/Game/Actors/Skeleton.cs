// Stand-in skeleton for the game's creatures, items and pieces (filled by the stand-in work).
using UnityEngine;
public class BaseAI : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class Character : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class DropOnDestroyed : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class HitData { }
public class Humanoid : Character { }
public interface Interactable { }
public class Inventory { }
public class ItemDrop : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class Pickable : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class Player : Humanoid { }
public class Projectile : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
