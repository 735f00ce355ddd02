namespace NordeLix;

/// <summary>Lighting under which a measurement's conditions are grouped (<c>ConditionsByLighting</c>); no family reports any yet.</summary>
internal enum LightingType
{
}

/// <summary>A measurement condition under one lighting type; no family reports any yet.</summary>
internal class Condition
{
}
