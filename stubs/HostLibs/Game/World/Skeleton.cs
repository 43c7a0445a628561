// Stand-in skeleton for the game's world, network, HUD and session (filled by the stand-in work).
using UnityEngine;
public class GameCamera : MonoBehaviour { }
public class Heightmap : MonoBehaviour { }
public class Minimap : MonoBehaviour { }
public class TerrainComp : MonoBehaviour { }
public class WorldGenerator { }
public class ZDO { }
public struct ZDOID { }
public class ZNetView : MonoBehaviour { }
public class ZPackage { }
