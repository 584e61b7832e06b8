using UnityEngine;
public class Character : MonoBehaviour {}
public class Humanoid : Character {}
public class Player : Humanoid {}
public class Attack { public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile, Overhead } }
public class ItemDrop : MonoBehaviour { public class ItemData {} }
public class HitData { public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak } public enum HitType { Undefined, EnemyHit, PlayerHit } }
public struct ZDOID {}
public class ZNet : MonoBehaviour {}
public class ZNetPeer {}
public class ZRpc {}
public class ZPackage {}
public class ZNetScene : MonoBehaviour {}
public class ZSyncAnimation : MonoBehaviour {}
public class CharacterAnimEvent : MonoBehaviour {}
public class EffectList { public class EffectData {} }
public class GameCamera : MonoBehaviour {}
public class CharacterDrop : MonoBehaviour {}
public class BaseAI : MonoBehaviour {}
public class Skills { public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11 } }
public class SEMan {}
public class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }
public static class ZInput {}
public static class ZCursor {}
public class Game : MonoBehaviour {}
public class ZSFX : MonoBehaviour {}
public class VisEquipment : MonoBehaviour {}
