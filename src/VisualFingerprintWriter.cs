using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Light = UnityEngine.Light;
using Object = UnityEngine.Object;
using ParticleSystem = UnityEngine.ParticleSystem;
using Renderer = UnityEngine.Renderer;
namespace JALLETIX.Library {
[GeneratedCode("JALLETIX.UnityVisualSchema", "6000.3.15f1/v3")] sealed class VisualFingerprintWriter {
private const string ParticleProtocol = "JALLETIX/ParticleVisualGraph/v3";
static readonly Dictionary<Type, ValueMemberDescriptor> ValueMemberDescriptors = new();
static readonly Dictionary<Type, FieldInfo[]> SerializedFieldDescriptors = new();
private readonly BinaryWriter Writer;
private readonly Transform GraphRoot;
private readonly Transform IdentityRoot;
private readonly Dictionary<int, int> ResourceOrdinals = new();
private VisualFingerprintWriter(BinaryWriter Writer, Transform GraphRoot, Transform IdentityRoot) => (this.Writer, this.GraphRoot, this.IdentityRoot) = (Writer, GraphRoot, IdentityRoot);
internal static byte[] HashParticleGraph(Transform Root, Transform IdentityRoot, IReadOnlyList<ParticleSystem> Particles, IReadOnlyList<ParticleSystem> Roots) => ManifestEncoding.Hash(Writer => {
Writer.Write(ParticleProtocol);
var Fingerprint = new VisualFingerprintWriter(Writer, Root, IdentityRoot);
Fingerprint.WriteHierarchy(Root);
Writer.Write(Particles.Count);
foreach(var Particle in Particles) Fingerprint.WriteHierarchyReference(Particle);
Writer.Write(Roots.Count);
foreach(var SystemRoot in Roots) Fingerprint.WriteHierarchyReference(SystemRoot);
});

internal static byte[] HashSerializedObject(Object Value, string Domain)
=> Value ? ManifestEncoding.Hash(Writer => { Writer.Write(Domain); new VisualFingerprintWriter(Writer, Value is Component Component ? Component.transform : null, null).WriteResource(Value); }) : throw new ArgumentNullException(nameof(Value));

internal static byte[] HashEntityAppearanceMesh(Mesh Mesh) {
return ManifestEncoding.Hash(Writer => {
Writer.Write("JALLETIX/EntityAppearanceMesh/v1");
var Fingerprint = new VisualFingerprintWriter(Writer, null, null);
Fingerprint.WriteMesh(Mesh);
var BindPoses = Mesh.bindposes;
Writer.Write(BindPoses.Length);
foreach(var BindPose in BindPoses)
for(var Index = 0; Index < 16; ++Index) Fingerprint.WriteFloat(BindPose[Index]);
var BonesPerVertex = Mesh.GetBonesPerVertex();
Writer.Write(BonesPerVertex.Length);
foreach(var Count in BonesPerVertex) Writer.Write(Count);
var BoneWeights = Mesh.GetAllBoneWeights();
Writer.Write(BoneWeights.Length);
foreach(var BoneWeight in BoneWeights) { Writer.Write(BoneWeight.boneIndex); Fingerprint.WriteFloat(BoneWeight.weight); }
});
}
internal static byte[] HashGeneratedPropMesh(Mesh Mesh, long ByteBudget, out long ByteCount) {
ByteCount = 0;
using var Sha256 = SHA256.Create();
using(var Sha256Stream = new CryptoStream(Stream.Null, Sha256, CryptoStreamMode.Write)) {
using var Stream = new BinaryWriter(Sha256Stream, new UTF8Encoding(false, true));
Stream.Write("JALLETIX/HookedPropRawMesh/v1");
Stream.Write((int)Mesh.indexFormat);
var Fingerprint = new VisualFingerprintWriter(Stream, null, null);
ByteCount = Fingerprint.WriteMesh(Mesh, ByteBudget);
}
return Sha256.Hash;
}

private void WriteHierarchy(Transform Value) {
Writer.Write(Value.gameObject.activeSelf);
Writer.Write(Value.gameObject.layer);
WriteVector(Value.localPosition);
WriteQuaternion(Value.localRotation);
WriteVector(Value.localScale);
var Components = Value.GetComponents<Component>();
Writer.Write(Components.Length);
foreach(var Component in Components) {
if(!Component) throw new InvalidOperationException("A particle visual graph contains a missing component.");
Writer.Write(DeterministicObjectIdentity.StableTypeName(Component.GetType()));
switch(Component) {
case ParticleSystem Particle: WriteParticleSystem(Particle); break;
case ParticleSystemRenderer Renderer: WriteRenderer(Renderer); WriteParticleRenderer(Renderer); break;
case Renderer Renderer: WriteRenderer(Renderer); break;
case MeshFilter Filter: WriteUnityObject(Filter.sharedMesh); break;
case ParticleSystemForceField ForceField: Writer.Write(ForceField.enabled); WriteWritableProperties(ForceField); break;
case Light Light: NativeLightSnapshot.Capture(Light).WriteManifest(Writer); break;
}
}
Writer.Write(Value.childCount);
for(var Index = 0; Index < Value.childCount; ++Index) WriteHierarchy(Value.GetChild(Index));
}

private void WriteParticleSystem(ParticleSystem Particle) {
Writer.Write(Particle.useAutoRandomSeed);
if(!Particle.useAutoRandomSeed) Writer.Write(Particle.randomSeed);
WriteModule(Particle.main);
var emission = Particle.emission;
WriteModule(emission);
var Bursts = new ParticleSystem.Burst[emission.burstCount];
Writer.Write(emission.GetBursts(Bursts));
foreach(var Burst in Bursts) WriteValue(Burst);
WriteModule(Particle.shape);
WriteModule(Particle.velocityOverLifetime);
WriteModule(Particle.limitVelocityOverLifetime);
WriteModule(Particle.inheritVelocity);
WriteModule(Particle.lifetimeByEmitterSpeed);
WriteModule(Particle.forceOverLifetime);
WriteModule(Particle.colorOverLifetime);
WriteModule(Particle.colorBySpeed);
WriteModule(Particle.sizeOverLifetime);
WriteModule(Particle.sizeBySpeed);
WriteModule(Particle.rotationOverLifetime);
WriteModule(Particle.rotationBySpeed);
var externalForces = Particle.externalForces;
WriteModule(externalForces);
Writer.Write(externalForces.influenceCount);
for(var Index = 0; Index < externalForces.influenceCount; ++Index) WriteUnityObject(externalForces.GetInfluence(Index));
WriteModule(Particle.noise);
var collision = Particle.collision;
WriteModule(collision);
Writer.Write(collision.planeCount);
for(var Index = 0; Index < collision.planeCount; ++Index) WriteUnityObject(collision.GetPlane(Index));
var trigger = Particle.trigger;
WriteModule(trigger);
Writer.Write(trigger.colliderCount);
for(var Index = 0; Index < trigger.colliderCount; ++Index) WriteUnityObject(trigger.GetCollider(Index));
var subEmitters = Particle.subEmitters;
WriteModule(subEmitters);
Writer.Write(subEmitters.subEmittersCount);
for(var Index = 0; Index < subEmitters.subEmittersCount; ++Index) {
WriteUnityObject(subEmitters.GetSubEmitterSystem(Index));
Writer.Write((int)subEmitters.GetSubEmitterType(Index));
Writer.Write((int)subEmitters.GetSubEmitterProperties(Index));
Writer.Write(subEmitters.GetSubEmitterEmitProbability(Index));
}
var textureSheetAnimation = Particle.textureSheetAnimation;
WriteModule(textureSheetAnimation);
Writer.Write(textureSheetAnimation.spriteCount);
for(var Index = 0; Index < textureSheetAnimation.spriteCount; ++Index) WriteUnityObject(textureSheetAnimation.GetSprite(Index));
WriteModule(Particle.lights);
WriteModule(Particle.trails);
var customData = Particle.customData;
WriteModule(customData);
for(var Stream = ParticleSystemCustomData.Custom1; Stream <= ParticleSystemCustomData.Custom2; ++Stream) {
Writer.Write((int)Stream);
Writer.Write((int)customData.GetMode(Stream));
WriteValue(customData.GetColor(Stream));
var Components = customData.GetVectorComponentCount(Stream);
Writer.Write(Components);
for(var Component = 0; Component < Components; ++Component) WriteValue(customData.GetVector(Stream, Component));
}
}

private void WriteModule<T>(T Module) where T : struct {
Writer.Write(DeterministicObjectIdentity.StableTypeName(typeof(T)));
WriteWritableProperties(Module);
}

private void WriteRenderer(Renderer Renderer) {
WriteWritableProperties(Renderer);
var Materials = Renderer.sharedMaterials;
Writer.Write(Materials.Length);
foreach(var Material in Materials) WriteUnityObject(Material);
}

private void WriteParticleRenderer(ParticleSystemRenderer Renderer) {
WriteUnityObject(Renderer.trailMaterial);
var Meshes = new Mesh[Renderer.meshCount];
Writer.Write(Renderer.GetMeshes(Meshes));
foreach(var Mesh in Meshes) WriteUnityObject(Mesh);
}

private void WriteValue(object Value) {
if(Value == null) { Writer.Write((byte)0); return; }
Writer.Write((byte)1);
var RuntimeType = Value.GetType();
Writer.Write(DeterministicObjectIdentity.StableTypeName(RuntimeType));
if(Value is Object UnityValue) { WriteUnityObject(UnityValue); return; }
if(RuntimeType.IsEnum) { Writer.Write(Convert.ToInt64(Value)); return; }
switch(Value) {
case bool BoolValue: Writer.Write(BoolValue); return;
case byte ByteValue: Writer.Write(ByteValue); return;
case sbyte SByteValue: Writer.Write(SByteValue); return;
case short ShortValue: Writer.Write(ShortValue); return;
case ushort UShortValue: Writer.Write(UShortValue); return;
case int IntValue: Writer.Write(IntValue); return;
case uint UIntValue: Writer.Write(UIntValue); return;
case long LongValue: Writer.Write(LongValue); return;
case ulong ULongValue: Writer.Write(ULongValue); return;
case float FloatValue: WriteFloat(FloatValue); return;
case double DoubleValue: WriteDouble(DoubleValue); return;
case char CharValue: Writer.Write(CharValue); return;
case string StringValue: Writer.Write(StringValue); return;
case Vector2 Vector2Value: WriteFloat(Vector2Value.x); WriteFloat(Vector2Value.y); return;
case Vector3 Vector3Value: WriteVector(Vector3Value); return;
case Vector4 Vector4Value: WriteFloat(Vector4Value.x); WriteFloat(Vector4Value.y); WriteFloat(Vector4Value.z); WriteFloat(Vector4Value.w); return;
case Vector2Int Vector2IntValue: Writer.Write(Vector2IntValue.x); Writer.Write(Vector2IntValue.y); return;
case Vector3Int Vector3IntValue: Writer.Write(Vector3IntValue.x); Writer.Write(Vector3IntValue.y); Writer.Write(Vector3IntValue.z); return;
case Quaternion QuaternionValue: WriteQuaternion(QuaternionValue); return;
case Color ColorValue: WriteFloat(ColorValue.r); WriteFloat(ColorValue.g); WriteFloat(ColorValue.b); WriteFloat(ColorValue.a); return;
case Color32 Color32Value: Writer.Write(Color32Value.r); Writer.Write(Color32Value.g); Writer.Write(Color32Value.b); Writer.Write(Color32Value.a); return;
case Bounds BoundsValue: WriteVector(BoundsValue.center); WriteVector(BoundsValue.extents); return;
case Rect RectValue: WriteFloat(RectValue.x); WriteFloat(RectValue.y); WriteFloat(RectValue.width); WriteFloat(RectValue.height); return;
case AnimationCurve Curve: WriteCurve(Curve); return;
case Gradient Gradient: WriteGradient(Gradient); return;
case Array Array: Writer.Write(Array.Length); foreach(var Item in Array) WriteValue(Item); return;
case IList List: Writer.Write(List.Count); foreach(var Item in List) WriteValue(Item); return;
}
WriteFields(Value, RuntimeType);
}

private void WriteFields(object Value, Type Type) {
if(TryWriteValueMembers(Value)) return;
switch(Value) {
case ShaderParameters Parameters when Type == typeof(ShaderParameters):
Writer.Write(2);
Writer.Write("paramValue");
WriteValue(Parameters.paramValue);
Writer.Write("parameter");
WriteValue(Parameters.parameter);
Writer.Write(0);
return;
case ShaderParametersColors Parameters when Type == typeof(ShaderParametersColors):
Writer.Write(2);
Writer.Write("paramValue");
WriteValue(Parameters.paramValue);
Writer.Write("parameter");
WriteValue(Parameters.parameter);
Writer.Write(0);
return;
case AnimatedShaderParameters Parameters when Type == typeof(AnimatedShaderParameters):
Writer.Write(2);
Writer.Write("paramValue");
WriteValue(Parameters.paramValue);
Writer.Write("parameter");
WriteValue(Parameters.parameter);
Writer.Write(0);
return;
}
var Members = ValueMembers(Type);
if(Members.Fields.Length == 0 && Members.Properties.Length == 0) throw new InvalidOperationException($"Particle visual value type '{Type.FullName}' has no supported canonical fields.");
Writer.Write(Members.Fields.Length);
foreach(var Field in Members.Fields) { Writer.Write(Field.Name); WriteValue(Field.GetValue(Value)); }
Writer.Write(Members.Properties.Length);
foreach(var Property in Members.Properties) { Writer.Write(Property.Name); WriteValue(Property.GetValue(Value)); }
}

private void WriteMembers(ParticleSystem.MinMaxCurve Value) {
var Mode = Value.mode;
Writer.Write((int)Mode);
switch(Mode) {
case ParticleSystemCurveMode.Constant: WriteFloat(Value.constant); break;
case ParticleSystemCurveMode.TwoConstants: WriteFloat(Value.constantMin); WriteFloat(Value.constantMax); break;
case ParticleSystemCurveMode.Curve: WriteValue(Value.curve); WriteFloat(Value.curveMultiplier); break;
case ParticleSystemCurveMode.TwoCurves: WriteValue(Value.curveMin); WriteValue(Value.curveMax); WriteFloat(Value.curveMultiplier); break;
default: throw new InvalidOperationException($"Particle curve mode '{Mode}' is invalid.");
}
}

private void WriteMembers(ParticleSystem.MinMaxGradient Value) {
var Mode = Value.mode;
Writer.Write((int)Mode);
switch(Mode) {
case ParticleSystemGradientMode.Color: WriteValue(Value.color); break;
case ParticleSystemGradientMode.TwoColors: WriteValue(Value.colorMin); WriteValue(Value.colorMax); break;
case ParticleSystemGradientMode.Gradient:
case ParticleSystemGradientMode.RandomColor: WriteValue(Value.gradient); break;
case ParticleSystemGradientMode.TwoGradients: WriteValue(Value.gradientMin); WriteValue(Value.gradientMax); break;
default: throw new InvalidOperationException($"Particle gradient mode '{Mode}' is invalid.");
}
}

private void WriteUnityObject(Object Value) {
Writer.Write((bool)Value);
if(!Value) return;
if(TryWriteHierarchyReference(Value)) return;
Writer.Write(false);
WriteResource(Value);
}

private bool TryWriteHierarchyReference(Object Value) {
var Transform = Value switch { GameObject Owner => Owner.transform, Component Owner => Owner.transform, _ => null };
if(!Transform || !GraphRoot || !TransformOwnership.Contains(GraphRoot, Transform)) return false;
Writer.Write(true);
WriteRelativePath(GraphRoot, Transform);
if(Value is GameObject) { Writer.Write(-1); return true; }
var Component = (Component)Value;
var Components = Component.GetComponents<Component>();
var Index = Array.IndexOf(Components, Component);
if(Index < 0) throw new InvalidOperationException("A particle dependency component lost its owner.");
Writer.Write(Index);
return true;
}
private void WriteHierarchyReference(Component Value) {
	if(!TryWriteHierarchyReference(Value)) throw new InvalidOperationException("A particle graph system is outside its visual root.");
}

private void WriteResource(Object Value) {
if(Value is Shader SourceShader) Value = NativeFogRenderRuntime.CanonicalShader(SourceShader);
var InstanceId = Value.GetInstanceID();
if(ResourceOrdinals.TryGetValue(InstanceId, out var Ordinal)) { Writer.Write(Ordinal); Writer.Write(false); return; }
Ordinal = ResourceOrdinals.Count;
ResourceOrdinals.Add(InstanceId, Ordinal);
Writer.Write(Ordinal);
Writer.Write(true);
Writer.Write(DeterministicObjectIdentity.StableTypeName(((object)Value).GetType()));
switch(Value) {
case Mesh Mesh: WriteMesh(Mesh); break;
case Material Material: WriteMaterial(Material); break;
case Shader Shader: WriteShader(Shader); break;
case Texture Texture: WriteTexture(Texture); break;
case Sprite Sprite: WriteSprite(Sprite); break;
case UnityEngine.Flare Flare:
WriteValue(Flare.texture);
WriteValue(Flare.textureLayout);
WriteValue(Flare.useFog);
WriteValue(Flare.elements);
break;
case Light Light when !Light.gameObject.scene.IsValid(): NativeLightSnapshot.Capture(Light).WriteManifest(Writer); break;
case ScriptableObject ScriptableObject: WriteSerializedFields(ScriptableObject); break;
case Component Component when IdentityRoot && TransformOwnership.Contains(IdentityRoot, Component.transform): WriteRelativePath(IdentityRoot, Component.transform); Writer.Write(Array.IndexOf(Component.GetComponents<Component>(), Component)); break;
default: throw new InvalidOperationException($"Particle visual dependency '{((object)Value).GetType().FullName}' has no stable supported fingerprint.");
}
}

private long WriteMesh(Mesh Mesh, long ByteBudget = long.MaxValue) {
Writer.Write(Mesh.vertexCount);
Writer.Write(Mesh.subMeshCount);
WriteValue(Mesh.bounds);
var Attributes = Mesh.GetVertexAttributes();
Writer.Write(Attributes.Length);
foreach(var Attribute in Attributes) WriteValue(Attribute);
long ByteCount;
if(Mesh.isReadable) using(var Data = Mesh.AcquireReadOnlyMeshData(Mesh)) {
var Mesh0 = Data[0];
var Indices = Mesh0.GetIndexData<byte>();
ByteCount = Indices.Length;
for(var Stream = 0; Stream < Mesh0.vertexBufferCount; ++Stream) ByteCount = checked(ByteCount + Mesh0.GetVertexData<byte>(Stream).Length);
if(ByteCount > ByteBudget) throw new InvalidOperationException("Generated mesh bytes exceed the remaining output budget.");
Writer.Write(Mesh0.vertexBufferCount);
for(var Stream = 0; Stream < Mesh0.vertexBufferCount; ++Stream) {
	var Vertices = Mesh0.GetVertexData<byte>(Stream);
	Writer.Write(Vertices.Length);
	Writer.Write(Vertices.AsReadOnlySpan());
}
Writer.Write(Indices.Length);
Writer.Write(Indices.AsReadOnlySpan());
for(var SubMesh = 0; SubMesh < Mesh0.subMeshCount; ++SubMesh) WriteValue(Mesh0.GetSubMesh(SubMesh));
} else using(var Indices = NativeMeshAssets.OpenIndexBuffer(Mesh)) {
	var IndexSize = Indices is null ? 0 : checked(Indices.count * Indices.stride);
	ByteCount = IndexSize;
	for(var Stream = 0; Stream < Mesh.vertexBufferCount; ++Stream) ByteCount = checked(ByteCount + (long)Mesh.vertexCount * Mesh.GetVertexBufferStride(Stream));
	if(ByteCount > ByteBudget) throw new InvalidOperationException("Generated mesh bytes exceed the remaining output budget.");
	Writer.Write(Mesh.vertexBufferCount);
	for(var Stream = 0; Stream < Mesh.vertexBufferCount; ++Stream) {
		var Bytes = new byte[checked(Mesh.vertexCount * Mesh.GetVertexBufferStride(Stream))];
		using var Vertices = Mesh.GetVertexBuffer(Stream);
		Vertices.GetData(Bytes);
		Writer.Write(Bytes.Length);
		Writer.Write(Bytes);
	}
	Writer.Write(IndexSize);
	if(Indices is not null) {
		var Bytes = new byte[IndexSize];
		Indices.GetData(Bytes);
		Writer.Write(Bytes);
	}
	for(var SubMesh = 0; SubMesh < Mesh.subMeshCount; ++SubMesh) WriteValue(Mesh.GetSubMesh(SubMesh));
}
var ShapeCount = Mesh.blendShapeCount;
Writer.Write(ShapeCount);
for(var Shape = 0; Shape < ShapeCount; ++Shape) {
Writer.Write(Mesh.GetBlendShapeName(Shape) ?? string.Empty);
var Frames = Mesh.GetBlendShapeFrameCount(Shape);
Writer.Write(Frames);
for(var Frame = 0; Frame < Frames; ++Frame) WriteFloat(Mesh.GetBlendShapeFrameWeight(Shape, Frame));
}
return ByteCount;
}

private void WriteMaterial(Material Material) {
var Shader = NativeFogRenderRuntime.CanonicalShader(Material.shader);
WriteUnityObject(Shader);
Writer.Write(Material.renderQueue);
Writer.Write(Material.enableInstancing);
Writer.Write(Material.doubleSidedGI);
Writer.Write((int)Material.globalIlluminationFlags);
var Keywords = Material.shaderKeywords;
Array.Sort(Keywords, StringComparer.Ordinal);
Writer.Write(Keywords.Length);
foreach(var Keyword in Keywords) Writer.Write(Keyword ?? string.Empty);
var Properties = Shader.GetPropertyCount();
Writer.Write(Properties);
for(var Index = 0; Index < Properties; ++Index) {
var Name = Shader.GetPropertyName(Index);
var Type = Shader.GetPropertyType(Index);
Writer.Write(Name);
Writer.Write((int)Type);
switch(Type) {
case ShaderPropertyType.Color: WriteValue(Material.GetColor(Name)); break;
case ShaderPropertyType.Vector: WriteValue(Material.GetVector(Name)); break;
case ShaderPropertyType.Float:
case ShaderPropertyType.Range: WriteFloat(Material.GetFloat(Name)); break;
case ShaderPropertyType.Int: Writer.Write(Material.GetInteger(Name)); break;
case ShaderPropertyType.Texture:
WriteUnityObject(Material.GetTexture(Name));
WriteValue(Material.GetTextureOffset(Name));
WriteValue(Material.GetTextureScale(Name));
break;
default: throw new InvalidOperationException($"Shader property type '{Type}' is not supported.");
}
}
}

private void WriteShader(Shader Shader) {
Writer.Write(Shader.name ?? string.Empty);
var Properties = Shader.GetPropertyCount();
Writer.Write(Properties);
for(var Index = 0; Index < Properties; ++Index) {
var Type = Shader.GetPropertyType(Index);
Writer.Write(Shader.GetPropertyName(Index));
Writer.Write((int)Type);
Writer.Write((int)Shader.GetPropertyFlags(Index));
Writer.Write(Shader.GetPropertyDescription(Index) ?? string.Empty);
switch(Type) {
case ShaderPropertyType.Color:
case ShaderPropertyType.Vector: WriteValue(Shader.GetPropertyDefaultVectorValue(Index)); break;
case ShaderPropertyType.Float: WriteFloat(Shader.GetPropertyDefaultFloatValue(Index)); break;
case ShaderPropertyType.Range:
WriteFloat(Shader.GetPropertyDefaultFloatValue(Index));
WriteValue(Shader.GetPropertyRangeLimits(Index));
break;
case ShaderPropertyType.Int: Writer.Write(Shader.GetPropertyDefaultIntValue(Index)); break;
case ShaderPropertyType.Texture:
Writer.Write((int)Shader.GetPropertyTextureDimension(Index));
Writer.Write(Shader.GetPropertyTextureDefaultName(Index) ?? string.Empty);
break;
default: throw new InvalidOperationException($"Shader property type '{Type}' is not supported.");
}
}
}

private void WriteTexture(Texture Texture) {
Writer.Write(Texture.width);
Writer.Write(Texture.height);
Writer.Write(Texture.mipmapCount);
Writer.Write((int)Texture.dimension);
Writer.Write((int)Texture.wrapModeU);
Writer.Write((int)Texture.wrapModeV);
Writer.Write((int)Texture.wrapModeW);
Writer.Write((int)Texture.filterMode);
Writer.Write(Texture.anisoLevel);
WriteFloat(Texture.mipMapBias);
Writer.Write(Texture.name ?? string.Empty);
switch(Texture) {
case Texture2D: Writer.Write((byte)1); break;
case Texture3D: Writer.Write((byte)2); break;
case Cubemap: Writer.Write((byte)3); break;
case Texture2DArray: Writer.Write((byte)4); break;
case CubemapArray: Writer.Write((byte)5); break;
case RenderTexture: Writer.Write((byte)6); break;
default: Writer.Write((byte)0); break;
}
}

private void WriteSprite(Sprite Sprite) {
WriteUnityObject(Sprite.texture);
WriteValue(Sprite.rect);
WriteValue(Sprite.textureRect);
WriteValue(Sprite.pivot);
WriteValue(Sprite.border);
WriteFloat(Sprite.pixelsPerUnit);
var Vertices = Sprite.vertices;
Writer.Write(Vertices.Length);
foreach(var Vertex in Vertices) WriteValue(Vertex);
var Triangles = Sprite.triangles;
Writer.Write(Triangles.Length);
foreach(var Index in Triangles) Writer.Write(Index);
}

private void WriteSerializedFields(object Value) {
if(Value.GetType() == typeof(DayNightProfile)) {
	var Profile = (DayNightProfile)Value;
	var ProfileType = DeterministicObjectIdentity.StableTypeName(typeof(DayNightProfile));
	Writer.Write(11);
	Writer.Write(ProfileType);
	Writer.Write("animatedGlobalShaderFloats");
	WriteValue(Profile.animatedGlobalShaderFloats);
	Writer.Write(ProfileType);
	Writer.Write("fogGradient");
	WriteValue(Profile.fogGradient);
	Writer.Write(ProfileType);
	Writer.Write("globalShaderFloats");
	WriteValue(Profile.globalShaderFloats);
	Writer.Write(ProfileType);
	Writer.Write("globalStaticShaderColors");
	WriteValue(Profile.globalStaticShaderColors);
	Writer.Write(ProfileType);
	Writer.Write("globalStaticShaderFloats");
	WriteValue(Profile.globalStaticShaderFloats);
	Writer.Write(ProfileType);
	Writer.Write("moonIntensity");
	WriteValue(Profile.moonIntensity);
	Writer.Write(ProfileType);
	Writer.Write("skyBottomGradient");
	WriteValue(Profile.skyBottomGradient);
	Writer.Write(ProfileType);
	Writer.Write("skyMidGradient");
	WriteValue(Profile.skyMidGradient);
	Writer.Write(ProfileType);
	Writer.Write("skyTopGradient");
	WriteValue(Profile.skyTopGradient);
	Writer.Write(ProfileType);
	Writer.Write("sunGradient");
	WriteValue(Profile.sunGradient);
	Writer.Write(ProfileType);
	Writer.Write("sunIntensity");
	WriteValue(Profile.sunIntensity);
	return;
}
var Fields = SerializedFields(Value.GetType());
Writer.Write(Fields.Length);
foreach(var Field in Fields) {
	Writer.Write(DeterministicObjectIdentity.StableTypeName(Field.DeclaringType));
	Writer.Write(Field.Name);
	WriteValue(Field.GetValue(Value));
}
}

private void WriteCurve(AnimationCurve Curve) {
Writer.Write((int)Curve.preWrapMode);
Writer.Write((int)Curve.postWrapMode);
var Keys = Curve.keys;
Writer.Write(Keys.Length);
foreach(var Key in Keys) {
WriteFloat(Key.time);
WriteFloat(Key.value);
WriteFloat(Key.inTangent);
WriteFloat(Key.outTangent);
WriteFloat(Key.inWeight);
WriteFloat(Key.outWeight);
Writer.Write((int)Key.weightedMode);
}
}

private void WriteGradient(Gradient Gradient) {
Writer.Write((int)Gradient.mode);
Writer.Write((int)Gradient.colorSpace);
var ColorKeys = Gradient.colorKeys;
Writer.Write(ColorKeys.Length);
foreach(var Key in ColorKeys) {
WriteValue(Key.color);
WriteFloat(Key.time);
}
var AlphaKeys = Gradient.alphaKeys;
Writer.Write(AlphaKeys.Length);
foreach(var Key in AlphaKeys) {
WriteFloat(Key.alpha);
WriteFloat(Key.time);
}
}

private void WriteRelativePath(Transform Root, Transform Value) {
var Path = new List<int>();
for(var Current = Value; Current != Root; ) {
if(!Current || !Current.parent) throw new InvalidOperationException("A visual dependency left its structural owner.");
Path.Add(Current.GetSiblingIndex());
Current = Current.parent;
}
Writer.Write(Path.Count);
for(var Index = Path.Count - 1; Index >= 0; --Index) Writer.Write(Path[Index]);
}
private void WriteVector(Vector3 Value) { WriteFloat(Value.x); WriteFloat(Value.y); WriteFloat(Value.z); }
private void WriteQuaternion(Quaternion Value) {
if(Value.w < 0 || Value.w == 0 && (Value.z < 0 || Value.z == 0 && (Value.y < 0 || Value.y == 0 && Value.x < 0)))
Value = new Quaternion(-Value.x, -Value.y, -Value.z, -Value.w);
WriteFloat(Value.x);
WriteFloat(Value.y);
WriteFloat(Value.z);
WriteFloat(Value.w);
}
private void WriteFloat(float Value) {
	if(Value == 0) Value = 0;
	Writer.Write(float.IsNaN(Value) ? int.MaxValue : BitConverter.SingleToInt32Bits(Value));
}
private void WriteDouble(double Value) {
	if(Value == 0) Value = 0;
	Writer.Write(double.IsNaN(Value) ? long.MaxValue : BitConverter.DoubleToInt64Bits(Value));
}

private static ValueMemberDescriptor ValueMembers(Type RuntimeType) {
	if(ValueMemberDescriptors.TryGetValue(RuntimeType, out var Descriptor)) return Descriptor;
	var Fields = RuntimeType.GetFields(BindingFlags.Public | BindingFlags.Instance);
	Array.Sort(Fields, (Left, Right) => StringComparer.Ordinal.Compare(Left.Name, Right.Name));
	var Properties = Array.FindAll(RuntimeType.GetProperties(BindingFlags.Public | BindingFlags.Instance), static Property => Property.CanRead && Property.CanWrite && Property.GetIndexParameters().Length == 0);
	Array.Sort(Properties, (Left, Right) => StringComparer.Ordinal.Compare(Left.Name, Right.Name));
	Descriptor = new ValueMemberDescriptor(Fields, Properties);
	ValueMemberDescriptors.Add(RuntimeType, Descriptor);
	return Descriptor;
}

private static FieldInfo[] SerializedFields(Type RuntimeType) {
if(SerializedFieldDescriptors.TryGetValue(RuntimeType, out var Fields)) return Fields;
var CapturedFields = new List<FieldInfo>();
for(var Type = RuntimeType; Type != null && Type != typeof(Object); Type = Type.BaseType)
foreach(var Field in Type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
if(Field.IsStatic || Field.IsNotSerialized) continue;
if(Field.IsPublic || Field.GetCustomAttribute<SerializeField>() is not null)
CapturedFields.Add(Field);
}
CapturedFields.Sort((Left, Right) => {
var Type = StringComparer.Ordinal.Compare(Left.DeclaringType?.FullName, Right.DeclaringType?.FullName);
return Type == 0 ? StringComparer.Ordinal.Compare(Left.Name, Right.Name) : Type;
});
Fields = CapturedFields.ToArray();
SerializedFieldDescriptors.Add(RuntimeType, Fields);
return Fields;
}

private sealed class ValueMemberDescriptor(FieldInfo[] Fields, PropertyInfo[] Properties) {
	internal readonly FieldInfo[] Fields = Fields;
	internal readonly PropertyInfo[] Properties = Properties;
}

private void WriteWritableProperties(object Value) {
switch(Value) {
case BillboardRenderer Renderer: WriteProperties(Renderer); break;
case LineRenderer Renderer: WriteProperties(Renderer); break;
case MeshRenderer Renderer: WriteProperties(Renderer); break;
case ParticleSystemForceField ForceField: WriteProperties(ForceField); break;
case ParticleSystemRenderer Renderer: WriteProperties(Renderer); break;
case SkinnedMeshRenderer Renderer: WriteProperties(Renderer); break;
case SpriteMask Mask: WriteProperties(Mask); break;
case SpriteRenderer Renderer: WriteProperties(Renderer); break;
case UnityEngine.Tilemaps.TilemapRenderer Renderer: WriteProperties(Renderer); break;
case TrailRenderer Renderer: WriteProperties(Renderer); break;
case UnityEngine.U2D.SpriteShapeRenderer Renderer: WriteProperties(Renderer); break;
case UnityEngine.UIElements.UIRenderer Renderer: WriteProperties(Renderer); break;
case UnityEngine.VFX.VFXRenderer Renderer: WriteProperties(Renderer); break;
case ParticleSystem.CollisionModule Module: WriteProperties(Module); break;
case ParticleSystem.ColorBySpeedModule Module: WriteProperties(Module); break;
case ParticleSystem.ColorOverLifetimeModule Module: WriteProperties(Module); break;
case ParticleSystem.CustomDataModule Module: WriteProperties(Module); break;
case ParticleSystem.EmissionModule Module: WriteProperties(Module); break;
case ParticleSystem.ExternalForcesModule Module: WriteProperties(Module); break;
case ParticleSystem.ForceOverLifetimeModule Module: WriteProperties(Module); break;
case ParticleSystem.InheritVelocityModule Module: WriteProperties(Module); break;
case ParticleSystem.LifetimeByEmitterSpeedModule Module: WriteProperties(Module); break;
case ParticleSystem.LightsModule Module: WriteProperties(Module); break;
case ParticleSystem.LimitVelocityOverLifetimeModule Module: WriteProperties(Module); break;
case ParticleSystem.MainModule Module: WriteProperties(Module); break;
case ParticleSystem.NoiseModule Module: WriteProperties(Module); break;
case ParticleSystem.RotationBySpeedModule Module: WriteProperties(Module); break;
case ParticleSystem.RotationOverLifetimeModule Module: WriteProperties(Module); break;
case ParticleSystem.ShapeModule Module: WriteProperties(Module); break;
case ParticleSystem.SizeBySpeedModule Module: WriteProperties(Module); break;
case ParticleSystem.SizeOverLifetimeModule Module: WriteProperties(Module); break;
case ParticleSystem.SubEmittersModule Module: WriteProperties(Module); break;
case ParticleSystem.TextureSheetAnimationModule Module: WriteProperties(Module); break;
case ParticleSystem.TrailModule Module: WriteProperties(Module); break;
case ParticleSystem.TriggerModule Module: WriteProperties(Module); break;
case ParticleSystem.VelocityOverLifetimeModule Module: WriteProperties(Module); break;
default:
throw new InvalidOperationException($"Visual property owner '{Value.GetType().FullName}' is not supported.");
}
}

private void WriteProperties(BillboardRenderer Value) {
Writer.Write(27);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("billboard");
WriteValue(Value.billboard);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
}

private void WriteProperties(LineRenderer Value) {
Writer.Write(45);
Writer.Write("alignment");
WriteValue(Value.alignment);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("applyActiveColorSpace");
WriteValue(Value.applyActiveColorSpace);
Writer.Write("colorGradient");
WriteValue(Value.colorGradient);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("endColor");
WriteValue(Value.endColor);
Writer.Write("endWidth");
WriteValue(Value.endWidth);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("generateLightingData");
WriteValue(Value.generateLightingData);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("loop");
WriteValue(Value.loop);
Writer.Write("maskInteraction");
WriteValue(Value.maskInteraction);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("numCapVertices");
WriteValue(Value.numCapVertices);
Writer.Write("numCornerVertices");
WriteValue(Value.numCornerVertices);
Writer.Write("positionCount");
WriteValue(Value.positionCount);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowBias");
WriteValue(Value.shadowBias);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("startColor");
WriteValue(Value.startColor);
Writer.Write("startWidth");
WriteValue(Value.startWidth);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
Writer.Write("textureMode");
WriteValue(Value.textureMode);
Writer.Write("textureScale");
WriteValue(Value.textureScale);
Writer.Write("useWorldSpace");
WriteValue(Value.useWorldSpace);
Writer.Write("widthCurve");
WriteValue(Value.widthCurve);
Writer.Write("widthMultiplier");
WriteValue(Value.widthMultiplier);
}

private void WriteProperties(MeshRenderer Value) {
Writer.Write(28);
Writer.Write("additionalVertexStreams");
WriteValue(Value.additionalVertexStreams);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("enlightenVertexStream");
WriteValue(Value.enlightenVertexStream);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
}

private void WriteProperties(ParticleSystem.CollisionModule Value) {
Writer.Write(22);
Writer.Write("bounce");
WriteValue(Value.bounce);
Writer.Write("bounceMultiplier");
WriteValue(Value.bounceMultiplier);
Writer.Write("colliderForce");
WriteValue(Value.colliderForce);
Writer.Write("collidesWith");
WriteValue(Value.collidesWith);
Writer.Write("dampen");
WriteValue(Value.dampen);
Writer.Write("dampenMultiplier");
WriteValue(Value.dampenMultiplier);
Writer.Write("enableDynamicColliders");
WriteValue(Value.enableDynamicColliders);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("lifetimeLoss");
WriteValue(Value.lifetimeLoss);
Writer.Write("lifetimeLossMultiplier");
WriteValue(Value.lifetimeLossMultiplier);
Writer.Write("maxCollisionShapes");
WriteValue(Value.maxCollisionShapes);
Writer.Write("maxKillSpeed");
WriteValue(Value.maxKillSpeed);
Writer.Write("minKillSpeed");
WriteValue(Value.minKillSpeed);
Writer.Write("mode");
WriteValue(Value.mode);
Writer.Write("multiplyColliderForceByCollisionAngle");
WriteValue(Value.multiplyColliderForceByCollisionAngle);
Writer.Write("multiplyColliderForceByParticleSize");
WriteValue(Value.multiplyColliderForceByParticleSize);
Writer.Write("multiplyColliderForceByParticleSpeed");
WriteValue(Value.multiplyColliderForceByParticleSpeed);
Writer.Write("quality");
WriteValue(Value.quality);
Writer.Write("radiusScale");
WriteValue(Value.radiusScale);
Writer.Write("sendCollisionMessages");
WriteValue(Value.sendCollisionMessages);
Writer.Write("type");
WriteValue(Value.type);
Writer.Write("voxelSize");
WriteValue(Value.voxelSize);
}

private void WriteProperties(ParticleSystem.ColorBySpeedModule Value) {
Writer.Write(3);
Writer.Write("color");
WriteValue(Value.color);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("range");
WriteValue(Value.range);
}

private void WriteProperties(ParticleSystem.ColorOverLifetimeModule Value) {
Writer.Write(2);
Writer.Write("color");
WriteValue(Value.color);
Writer.Write("enabled");
WriteValue(Value.enabled);
}

private void WriteProperties(ParticleSystem.CustomDataModule Value) {
Writer.Write(1);
Writer.Write("enabled");
WriteValue(Value.enabled);
}

private void WriteProperties(ParticleSystem.EmissionModule Value) {
Writer.Write(6);
Writer.Write("burstCount");
WriteValue(Value.burstCount);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("rateOverDistance");
WriteValue(Value.rateOverDistance);
Writer.Write("rateOverDistanceMultiplier");
WriteValue(Value.rateOverDistanceMultiplier);
Writer.Write("rateOverTime");
WriteValue(Value.rateOverTime);
Writer.Write("rateOverTimeMultiplier");
WriteValue(Value.rateOverTimeMultiplier);
}

private void WriteProperties(ParticleSystem.ExternalForcesModule Value) {
Writer.Write(5);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("influenceFilter");
WriteValue(Value.influenceFilter);
Writer.Write("influenceMask");
WriteValue(Value.influenceMask);
Writer.Write("multiplier");
WriteValue(Value.multiplier);
Writer.Write("multiplierCurve");
WriteValue(Value.multiplierCurve);
}

private void WriteProperties(ParticleSystem.ForceOverLifetimeModule Value) {
Writer.Write(9);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("randomized");
WriteValue(Value.randomized);
Writer.Write("space");
WriteValue(Value.space);
Writer.Write("x");
WriteValue(Value.x);
Writer.Write("xMultiplier");
WriteValue(Value.xMultiplier);
Writer.Write("y");
WriteValue(Value.y);
Writer.Write("yMultiplier");
WriteValue(Value.yMultiplier);
Writer.Write("z");
WriteValue(Value.z);
Writer.Write("zMultiplier");
WriteValue(Value.zMultiplier);
}

private void WriteProperties(ParticleSystem.InheritVelocityModule Value) {
Writer.Write(4);
Writer.Write("curve");
WriteValue(Value.curve);
Writer.Write("curveMultiplier");
WriteValue(Value.curveMultiplier);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("mode");
WriteValue(Value.mode);
}

private void WriteProperties(ParticleSystem.LifetimeByEmitterSpeedModule Value) {
Writer.Write(4);
Writer.Write("curve");
WriteValue(Value.curve);
Writer.Write("curveMultiplier");
WriteValue(Value.curveMultiplier);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("range");
WriteValue(Value.range);
}

private void WriteProperties(ParticleSystem.LightsModule Value) {
Writer.Write(12);
Writer.Write("alphaAffectsIntensity");
WriteValue(Value.alphaAffectsIntensity);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("intensity");
WriteValue(Value.intensity);
Writer.Write("intensityMultiplier");
WriteValue(Value.intensityMultiplier);
Writer.Write("light");
WriteValue(Value.light);
Writer.Write("maxLights");
WriteValue(Value.maxLights);
Writer.Write("range");
WriteValue(Value.range);
Writer.Write("rangeMultiplier");
WriteValue(Value.rangeMultiplier);
Writer.Write("ratio");
WriteValue(Value.ratio);
Writer.Write("sizeAffectsRange");
WriteValue(Value.sizeAffectsRange);
Writer.Write("useParticleColor");
WriteValue(Value.useParticleColor);
Writer.Write("useRandomDistribution");
WriteValue(Value.useRandomDistribution);
}

private void WriteProperties(ParticleSystem.LimitVelocityOverLifetimeModule Value) {
Writer.Write(16);
Writer.Write("dampen");
WriteValue(Value.dampen);
Writer.Write("drag");
WriteValue(Value.drag);
Writer.Write("dragMultiplier");
WriteValue(Value.dragMultiplier);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("limit");
WriteValue(Value.limit);
Writer.Write("limitMultiplier");
WriteValue(Value.limitMultiplier);
Writer.Write("limitX");
WriteValue(Value.limitX);
Writer.Write("limitXMultiplier");
WriteValue(Value.limitXMultiplier);
Writer.Write("limitY");
WriteValue(Value.limitY);
Writer.Write("limitYMultiplier");
WriteValue(Value.limitYMultiplier);
Writer.Write("limitZ");
WriteValue(Value.limitZ);
Writer.Write("limitZMultiplier");
WriteValue(Value.limitZMultiplier);
Writer.Write("multiplyDragByParticleSize");
WriteValue(Value.multiplyDragByParticleSize);
Writer.Write("multiplyDragByParticleVelocity");
WriteValue(Value.multiplyDragByParticleVelocity);
Writer.Write("separateAxes");
WriteValue(Value.separateAxes);
Writer.Write("space");
WriteValue(Value.space);
}

private void WriteProperties(ParticleSystem.MainModule Value) {
Writer.Write(45);
Writer.Write("cullingMode");
WriteValue(Value.cullingMode);
Writer.Write("customSimulationSpace");
WriteValue(Value.customSimulationSpace);
Writer.Write("duration");
WriteValue(Value.duration);
Writer.Write("emitterVelocity");
WriteValue(Value.emitterVelocity);
Writer.Write("emitterVelocityMode");
WriteValue(Value.emitterVelocityMode);
Writer.Write("flipRotation");
WriteValue(Value.flipRotation);
Writer.Write("gravityModifier");
WriteValue(Value.gravityModifier);
Writer.Write("gravityModifierMultiplier");
WriteValue(Value.gravityModifierMultiplier);
Writer.Write("gravitySource");
WriteValue(Value.gravitySource);
Writer.Write("loop");
WriteValue(Value.loop);
Writer.Write("maxParticles");
WriteValue(Value.maxParticles);
Writer.Write("playOnAwake");
WriteValue(Value.playOnAwake);
Writer.Write("prewarm");
WriteValue(Value.prewarm);
Writer.Write("ringBufferLoopRange");
WriteValue(Value.ringBufferLoopRange);
Writer.Write("ringBufferMode");
WriteValue(Value.ringBufferMode);
Writer.Write("scalingMode");
WriteValue(Value.scalingMode);
Writer.Write("simulationSpace");
WriteValue(Value.simulationSpace);
Writer.Write("simulationSpeed");
WriteValue(Value.simulationSpeed);
Writer.Write("startColor");
WriteValue(Value.startColor);
Writer.Write("startDelay");
WriteValue(Value.startDelay);
Writer.Write("startDelayMultiplier");
WriteValue(Value.startDelayMultiplier);
Writer.Write("startLifetime");
WriteValue(Value.startLifetime);
Writer.Write("startLifetimeMultiplier");
WriteValue(Value.startLifetimeMultiplier);
Writer.Write("startRotation");
WriteValue(Value.startRotation);
Writer.Write("startRotation3D");
WriteValue(Value.startRotation3D);
Writer.Write("startRotationMultiplier");
WriteValue(Value.startRotationMultiplier);
Writer.Write("startRotationX");
WriteValue(Value.startRotationX);
Writer.Write("startRotationXMultiplier");
WriteValue(Value.startRotationXMultiplier);
Writer.Write("startRotationY");
WriteValue(Value.startRotationY);
Writer.Write("startRotationYMultiplier");
WriteValue(Value.startRotationYMultiplier);
Writer.Write("startRotationZ");
WriteValue(Value.startRotationZ);
Writer.Write("startRotationZMultiplier");
WriteValue(Value.startRotationZMultiplier);
Writer.Write("startSize");
WriteValue(Value.startSize);
Writer.Write("startSize3D");
WriteValue(Value.startSize3D);
Writer.Write("startSizeMultiplier");
WriteValue(Value.startSizeMultiplier);
Writer.Write("startSizeX");
WriteValue(Value.startSizeX);
Writer.Write("startSizeXMultiplier");
WriteValue(Value.startSizeXMultiplier);
Writer.Write("startSizeY");
WriteValue(Value.startSizeY);
Writer.Write("startSizeYMultiplier");
WriteValue(Value.startSizeYMultiplier);
Writer.Write("startSizeZ");
WriteValue(Value.startSizeZ);
Writer.Write("startSizeZMultiplier");
WriteValue(Value.startSizeZMultiplier);
Writer.Write("startSpeed");
WriteValue(Value.startSpeed);
Writer.Write("startSpeedMultiplier");
WriteValue(Value.startSpeedMultiplier);
Writer.Write("stopAction");
WriteValue(Value.stopAction);
Writer.Write("useUnscaledTime");
WriteValue(Value.useUnscaledTime);
}

private void WriteProperties(ParticleSystem.NoiseModule Value) {
Writer.Write(30);
Writer.Write("damping");
WriteValue(Value.damping);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("frequency");
WriteValue(Value.frequency);
Writer.Write("octaveCount");
WriteValue(Value.octaveCount);
Writer.Write("octaveMultiplier");
WriteValue(Value.octaveMultiplier);
Writer.Write("octaveScale");
WriteValue(Value.octaveScale);
Writer.Write("positionAmount");
WriteValue(Value.positionAmount);
Writer.Write("quality");
WriteValue(Value.quality);
Writer.Write("remap");
WriteValue(Value.remap);
Writer.Write("remapEnabled");
WriteValue(Value.remapEnabled);
Writer.Write("remapMultiplier");
WriteValue(Value.remapMultiplier);
Writer.Write("remapX");
WriteValue(Value.remapX);
Writer.Write("remapXMultiplier");
WriteValue(Value.remapXMultiplier);
Writer.Write("remapY");
WriteValue(Value.remapY);
Writer.Write("remapYMultiplier");
WriteValue(Value.remapYMultiplier);
Writer.Write("remapZ");
WriteValue(Value.remapZ);
Writer.Write("remapZMultiplier");
WriteValue(Value.remapZMultiplier);
Writer.Write("rotationAmount");
WriteValue(Value.rotationAmount);
Writer.Write("scrollSpeed");
WriteValue(Value.scrollSpeed);
Writer.Write("scrollSpeedMultiplier");
WriteValue(Value.scrollSpeedMultiplier);
Writer.Write("separateAxes");
WriteValue(Value.separateAxes);
Writer.Write("sizeAmount");
WriteValue(Value.sizeAmount);
Writer.Write("strength");
WriteValue(Value.strength);
Writer.Write("strengthMultiplier");
WriteValue(Value.strengthMultiplier);
Writer.Write("strengthX");
WriteValue(Value.strengthX);
Writer.Write("strengthXMultiplier");
WriteValue(Value.strengthXMultiplier);
Writer.Write("strengthY");
WriteValue(Value.strengthY);
Writer.Write("strengthYMultiplier");
WriteValue(Value.strengthYMultiplier);
Writer.Write("strengthZ");
WriteValue(Value.strengthZ);
Writer.Write("strengthZMultiplier");
WriteValue(Value.strengthZMultiplier);
}

private void WriteProperties(ParticleSystem.RotationBySpeedModule Value) {
Writer.Write(9);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("range");
WriteValue(Value.range);
Writer.Write("separateAxes");
WriteValue(Value.separateAxes);
Writer.Write("x");
WriteValue(Value.x);
Writer.Write("xMultiplier");
WriteValue(Value.xMultiplier);
Writer.Write("y");
WriteValue(Value.y);
Writer.Write("yMultiplier");
WriteValue(Value.yMultiplier);
Writer.Write("z");
WriteValue(Value.z);
Writer.Write("zMultiplier");
WriteValue(Value.zMultiplier);
}

private void WriteProperties(ParticleSystem.RotationOverLifetimeModule Value) {
Writer.Write(8);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("separateAxes");
WriteValue(Value.separateAxes);
Writer.Write("x");
WriteValue(Value.x);
Writer.Write("xMultiplier");
WriteValue(Value.xMultiplier);
Writer.Write("y");
WriteValue(Value.y);
Writer.Write("yMultiplier");
WriteValue(Value.yMultiplier);
Writer.Write("z");
WriteValue(Value.z);
Writer.Write("zMultiplier");
WriteValue(Value.zMultiplier);
}

private void WriteProperties(ParticleSystem.ShapeModule Value) {
Writer.Write(45);
Writer.Write("alignToDirection");
WriteValue(Value.alignToDirection);
Writer.Write("angle");
WriteValue(Value.angle);
Writer.Write("arc");
WriteValue(Value.arc);
Writer.Write("arcMode");
WriteValue(Value.arcMode);
Writer.Write("arcSpeed");
WriteValue(Value.arcSpeed);
Writer.Write("arcSpeedMultiplier");
WriteValue(Value.arcSpeedMultiplier);
Writer.Write("arcSpread");
WriteValue(Value.arcSpread);
Writer.Write("boxThickness");
WriteValue(Value.boxThickness);
Writer.Write("donutRadius");
WriteValue(Value.donutRadius);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("length");
WriteValue(Value.length);
Writer.Write("mesh");
WriteValue(Value.mesh);
Writer.Write("meshMaterialIndex");
WriteValue(Value.meshMaterialIndex);
Writer.Write("meshRenderer");
WriteValue(Value.meshRenderer);
Writer.Write("meshShapeType");
WriteValue(Value.meshShapeType);
Writer.Write("meshSpawnMode");
WriteValue(Value.meshSpawnMode);
Writer.Write("meshSpawnSpeed");
WriteValue(Value.meshSpawnSpeed);
Writer.Write("meshSpawnSpeedMultiplier");
WriteValue(Value.meshSpawnSpeedMultiplier);
Writer.Write("meshSpawnSpread");
WriteValue(Value.meshSpawnSpread);
Writer.Write("normalOffset");
WriteValue(Value.normalOffset);
Writer.Write("position");
WriteValue(Value.position);
Writer.Write("radius");
WriteValue(Value.radius);
Writer.Write("radiusMode");
WriteValue(Value.radiusMode);
Writer.Write("radiusSpeed");
WriteValue(Value.radiusSpeed);
Writer.Write("radiusSpeedMultiplier");
WriteValue(Value.radiusSpeedMultiplier);
Writer.Write("radiusSpread");
WriteValue(Value.radiusSpread);
Writer.Write("radiusThickness");
WriteValue(Value.radiusThickness);
Writer.Write("randomDirectionAmount");
WriteValue(Value.randomDirectionAmount);
Writer.Write("randomPositionAmount");
WriteValue(Value.randomPositionAmount);
Writer.Write("rotation");
WriteValue(Value.rotation);
Writer.Write("scale");
WriteValue(Value.scale);
Writer.Write("shapeType");
WriteValue(Value.shapeType);
Writer.Write("skinnedMeshRenderer");
WriteValue(Value.skinnedMeshRenderer);
Writer.Write("sphericalDirectionAmount");
WriteValue(Value.sphericalDirectionAmount);
Writer.Write("sprite");
WriteValue(Value.sprite);
Writer.Write("spriteRenderer");
WriteValue(Value.spriteRenderer);
Writer.Write("texture");
WriteValue(Value.texture);
Writer.Write("textureAlphaAffectsParticles");
WriteValue(Value.textureAlphaAffectsParticles);
Writer.Write("textureBilinearFiltering");
WriteValue(Value.textureBilinearFiltering);
Writer.Write("textureClipChannel");
WriteValue(Value.textureClipChannel);
Writer.Write("textureClipThreshold");
WriteValue(Value.textureClipThreshold);
Writer.Write("textureColorAffectsParticles");
WriteValue(Value.textureColorAffectsParticles);
Writer.Write("textureUVChannel");
WriteValue(Value.textureUVChannel);
Writer.Write("useMeshColors");
WriteValue(Value.useMeshColors);
Writer.Write("useMeshMaterialIndex");
WriteValue(Value.useMeshMaterialIndex);
}

private void WriteProperties(ParticleSystem.SizeBySpeedModule Value) {
Writer.Write(11);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("range");
WriteValue(Value.range);
Writer.Write("separateAxes");
WriteValue(Value.separateAxes);
Writer.Write("size");
WriteValue(Value.size);
Writer.Write("sizeMultiplier");
WriteValue(Value.sizeMultiplier);
Writer.Write("x");
WriteValue(Value.x);
Writer.Write("xMultiplier");
WriteValue(Value.xMultiplier);
Writer.Write("y");
WriteValue(Value.y);
Writer.Write("yMultiplier");
WriteValue(Value.yMultiplier);
Writer.Write("z");
WriteValue(Value.z);
Writer.Write("zMultiplier");
WriteValue(Value.zMultiplier);
}

private void WriteProperties(ParticleSystem.SizeOverLifetimeModule Value) {
Writer.Write(10);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("separateAxes");
WriteValue(Value.separateAxes);
Writer.Write("size");
WriteValue(Value.size);
Writer.Write("sizeMultiplier");
WriteValue(Value.sizeMultiplier);
Writer.Write("x");
WriteValue(Value.x);
Writer.Write("xMultiplier");
WriteValue(Value.xMultiplier);
Writer.Write("y");
WriteValue(Value.y);
Writer.Write("yMultiplier");
WriteValue(Value.yMultiplier);
Writer.Write("z");
WriteValue(Value.z);
Writer.Write("zMultiplier");
WriteValue(Value.zMultiplier);
}

private void WriteProperties(ParticleSystem.SubEmittersModule Value) {
Writer.Write(1);
Writer.Write("enabled");
WriteValue(Value.enabled);
}

private void WriteProperties(ParticleSystem.TextureSheetAnimationModule Value) {
Writer.Write(16);
Writer.Write("animation");
WriteValue(Value.animation);
Writer.Write("cycleCount");
WriteValue(Value.cycleCount);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("fps");
WriteValue(Value.fps);
Writer.Write("frameOverTime");
WriteValue(Value.frameOverTime);
Writer.Write("frameOverTimeMultiplier");
WriteValue(Value.frameOverTimeMultiplier);
Writer.Write("mode");
WriteValue(Value.mode);
Writer.Write("numTilesX");
WriteValue(Value.numTilesX);
Writer.Write("numTilesY");
WriteValue(Value.numTilesY);
Writer.Write("rowIndex");
WriteValue(Value.rowIndex);
Writer.Write("rowMode");
WriteValue(Value.rowMode);
Writer.Write("speedRange");
WriteValue(Value.speedRange);
Writer.Write("startFrame");
WriteValue(Value.startFrame);
Writer.Write("startFrameMultiplier");
WriteValue(Value.startFrameMultiplier);
Writer.Write("timeMode");
WriteValue(Value.timeMode);
Writer.Write("uvChannelMask");
WriteValue(Value.uvChannelMask);
}

private void WriteProperties(ParticleSystem.TrailModule Value) {
Writer.Write(22);
Writer.Write("attachRibbonsToTransform");
WriteValue(Value.attachRibbonsToTransform);
Writer.Write("colorOverLifetime");
WriteValue(Value.colorOverLifetime);
Writer.Write("colorOverTrail");
WriteValue(Value.colorOverTrail);
Writer.Write("dieWithParticles");
WriteValue(Value.dieWithParticles);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("generateLightingData");
WriteValue(Value.generateLightingData);
Writer.Write("inheritParticleColor");
WriteValue(Value.inheritParticleColor);
Writer.Write("lifetime");
WriteValue(Value.lifetime);
Writer.Write("lifetimeMultiplier");
WriteValue(Value.lifetimeMultiplier);
Writer.Write("minVertexDistance");
WriteValue(Value.minVertexDistance);
Writer.Write("mode");
WriteValue(Value.mode);
Writer.Write("ratio");
WriteValue(Value.ratio);
Writer.Write("ribbonCount");
WriteValue(Value.ribbonCount);
Writer.Write("shadowBias");
WriteValue(Value.shadowBias);
Writer.Write("sizeAffectsLifetime");
WriteValue(Value.sizeAffectsLifetime);
Writer.Write("sizeAffectsWidth");
WriteValue(Value.sizeAffectsWidth);
Writer.Write("splitSubEmitterRibbons");
WriteValue(Value.splitSubEmitterRibbons);
Writer.Write("textureMode");
WriteValue(Value.textureMode);
Writer.Write("textureScale");
WriteValue(Value.textureScale);
Writer.Write("widthOverTrail");
WriteValue(Value.widthOverTrail);
Writer.Write("widthOverTrailMultiplier");
WriteValue(Value.widthOverTrailMultiplier);
Writer.Write("worldSpace");
WriteValue(Value.worldSpace);
}

private void WriteProperties(ParticleSystem.TriggerModule Value) {
Writer.Write(7);
Writer.Write("colliderQueryMode");
WriteValue(Value.colliderQueryMode);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("enter");
WriteValue(Value.enter);
Writer.Write("exit");
WriteValue(Value.exit);
Writer.Write("inside");
WriteValue(Value.inside);
Writer.Write("outside");
WriteValue(Value.outside);
Writer.Write("radiusScale");
WriteValue(Value.radiusScale);
}

private void WriteProperties(ParticleSystem.VelocityOverLifetimeModule Value) {
Writer.Write(24);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("orbitalOffsetX");
WriteValue(Value.orbitalOffsetX);
Writer.Write("orbitalOffsetXMultiplier");
WriteValue(Value.orbitalOffsetXMultiplier);
Writer.Write("orbitalOffsetY");
WriteValue(Value.orbitalOffsetY);
Writer.Write("orbitalOffsetYMultiplier");
WriteValue(Value.orbitalOffsetYMultiplier);
Writer.Write("orbitalOffsetZ");
WriteValue(Value.orbitalOffsetZ);
Writer.Write("orbitalOffsetZMultiplier");
WriteValue(Value.orbitalOffsetZMultiplier);
Writer.Write("orbitalX");
WriteValue(Value.orbitalX);
Writer.Write("orbitalXMultiplier");
WriteValue(Value.orbitalXMultiplier);
Writer.Write("orbitalY");
WriteValue(Value.orbitalY);
Writer.Write("orbitalYMultiplier");
WriteValue(Value.orbitalYMultiplier);
Writer.Write("orbitalZ");
WriteValue(Value.orbitalZ);
Writer.Write("orbitalZMultiplier");
WriteValue(Value.orbitalZMultiplier);
Writer.Write("radial");
WriteValue(Value.radial);
Writer.Write("radialMultiplier");
WriteValue(Value.radialMultiplier);
Writer.Write("space");
WriteValue(Value.space);
Writer.Write("speedModifier");
WriteValue(Value.speedModifier);
Writer.Write("speedModifierMultiplier");
WriteValue(Value.speedModifierMultiplier);
Writer.Write("x");
WriteValue(Value.x);
Writer.Write("xMultiplier");
WriteValue(Value.xMultiplier);
Writer.Write("y");
WriteValue(Value.y);
Writer.Write("yMultiplier");
WriteValue(Value.yMultiplier);
Writer.Write("z");
WriteValue(Value.z);
Writer.Write("zMultiplier");
WriteValue(Value.zMultiplier);
}

private void WriteProperties(ParticleSystemForceField Value) {
Writer.Write(18);
Writer.Write("directionX");
WriteValue(Value.directionX);
Writer.Write("directionY");
WriteValue(Value.directionY);
Writer.Write("directionZ");
WriteValue(Value.directionZ);
Writer.Write("drag");
WriteValue(Value.drag);
Writer.Write("endRange");
WriteValue(Value.endRange);
Writer.Write("gravity");
WriteValue(Value.gravity);
Writer.Write("gravityFocus");
WriteValue(Value.gravityFocus);
Writer.Write("length");
WriteValue(Value.length);
Writer.Write("multiplyDragByParticleSize");
WriteValue(Value.multiplyDragByParticleSize);
Writer.Write("multiplyDragByParticleVelocity");
WriteValue(Value.multiplyDragByParticleVelocity);
Writer.Write("rotationAttraction");
WriteValue(Value.rotationAttraction);
Writer.Write("rotationRandomness");
WriteValue(Value.rotationRandomness);
Writer.Write("rotationSpeed");
WriteValue(Value.rotationSpeed);
Writer.Write("shape");
WriteValue(Value.shape);
Writer.Write("startRange");
WriteValue(Value.startRange);
Writer.Write("vectorField");
WriteValue(Value.vectorField);
Writer.Write("vectorFieldAttraction");
WriteValue(Value.vectorFieldAttraction);
Writer.Write("vectorFieldSpeed");
WriteValue(Value.vectorFieldSpeed);
}

private void WriteProperties(ParticleSystemRenderer Value) {
Writer.Write(45);
Writer.Write("alignment");
WriteValue(Value.alignment);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("allowRoll");
WriteValue(Value.allowRoll);
Writer.Write("applyActiveColorSpace");
WriteValue(Value.applyActiveColorSpace);
Writer.Write("cameraVelocityScale");
WriteValue(Value.cameraVelocityScale);
Writer.Write("enableGPUInstancing");
WriteValue(Value.enableGPUInstancing);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("flip");
WriteValue(Value.flip);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("freeformStretching");
WriteValue(Value.freeformStretching);
Writer.Write("lengthScale");
WriteValue(Value.lengthScale);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("maskInteraction");
WriteValue(Value.maskInteraction);
Writer.Write("maxParticleSize");
WriteValue(Value.maxParticleSize);
Writer.Write("meshDistribution");
WriteValue(Value.meshDistribution);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("minParticleSize");
WriteValue(Value.minParticleSize);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("normalDirection");
WriteValue(Value.normalDirection);
Writer.Write("pivot");
WriteValue(Value.pivot);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("renderMode");
WriteValue(Value.renderMode);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("rotateWithStretchDirection");
WriteValue(Value.rotateWithStretchDirection);
Writer.Write("shadowBias");
WriteValue(Value.shadowBias);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortMode");
WriteValue(Value.sortMode);
Writer.Write("sortingFudge");
WriteValue(Value.sortingFudge);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
Writer.Write("velocityScale");
WriteValue(Value.velocityScale);
}

private void WriteProperties(SkinnedMeshRenderer Value) {
Writer.Write(34);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("bones");
WriteValue(Value.bones);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("forceMatrixRecalculationPerRender");
WriteValue(Value.forceMatrixRecalculationPerRender);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("quality");
WriteValue(Value.quality);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("rootBone");
WriteValue(Value.rootBone);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sharedMesh");
WriteValue(Value.sharedMesh);
Writer.Write("skinnedMotionVectors");
WriteValue(Value.skinnedMotionVectors);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
Writer.Write("updateWhenOffscreen");
WriteValue(Value.updateWhenOffscreen);
Writer.Write("vertexBufferTarget");
WriteValue(Value.vertexBufferTarget);
}

private void WriteProperties(SpriteMask Value) {
Writer.Write(35);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("alphaCutoff");
WriteValue(Value.alphaCutoff);
Writer.Write("backSortingLayerID");
WriteValue(Value.backSortingLayerID);
Writer.Write("backSortingOrder");
WriteValue(Value.backSortingOrder);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("frontSortingLayerID");
WriteValue(Value.frontSortingLayerID);
Writer.Write("frontSortingOrder");
WriteValue(Value.frontSortingOrder);
Writer.Write("isCustomRangeActive");
WriteValue(Value.isCustomRangeActive);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("maskSource");
WriteValue(Value.maskSource);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("sprite");
WriteValue(Value.sprite);
Writer.Write("spriteSortPoint");
WriteValue(Value.spriteSortPoint);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
}

private void WriteProperties(SpriteRenderer Value) {
Writer.Write(36);
Writer.Write("adaptiveModeThreshold");
WriteValue(Value.adaptiveModeThreshold);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("color");
WriteValue(Value.color);
Writer.Write("drawMode");
WriteValue(Value.drawMode);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("flipX");
WriteValue(Value.flipX);
Writer.Write("flipY");
WriteValue(Value.flipY);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("maskInteraction");
WriteValue(Value.maskInteraction);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("size");
WriteValue(Value.size);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("sprite");
WriteValue(Value.sprite);
Writer.Write("spriteSortPoint");
WriteValue(Value.spriteSortPoint);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
Writer.Write("tileMode");
WriteValue(Value.tileMode);
}

private void WriteProperties(UnityEngine.Tilemaps.TilemapRenderer Value) {
Writer.Write(34);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("chunkCullingBounds");
WriteValue(Value.chunkCullingBounds);
Writer.Write("chunkSize");
WriteValue(Value.chunkSize);
Writer.Write("detectChunkCullingBounds");
WriteValue(Value.detectChunkCullingBounds);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("maskInteraction");
WriteValue(Value.maskInteraction);
Writer.Write("maxChunkCount");
WriteValue(Value.maxChunkCount);
Writer.Write("maxFrameAge");
WriteValue(Value.maxFrameAge);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("mode");
WriteValue(Value.mode);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortOrder");
WriteValue(Value.sortOrder);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
}

private void WriteProperties(TrailRenderer Value) {
Writer.Write(46);
Writer.Write("alignment");
WriteValue(Value.alignment);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("applyActiveColorSpace");
WriteValue(Value.applyActiveColorSpace);
Writer.Write("autodestruct");
WriteValue(Value.autodestruct);
Writer.Write("colorGradient");
WriteValue(Value.colorGradient);
Writer.Write("emitting");
WriteValue(Value.emitting);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("endColor");
WriteValue(Value.endColor);
Writer.Write("endWidth");
WriteValue(Value.endWidth);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("generateLightingData");
WriteValue(Value.generateLightingData);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("maskInteraction");
WriteValue(Value.maskInteraction);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("minVertexDistance");
WriteValue(Value.minVertexDistance);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("numCapVertices");
WriteValue(Value.numCapVertices);
Writer.Write("numCornerVertices");
WriteValue(Value.numCornerVertices);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowBias");
WriteValue(Value.shadowBias);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("startColor");
WriteValue(Value.startColor);
Writer.Write("startWidth");
WriteValue(Value.startWidth);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
Writer.Write("textureMode");
WriteValue(Value.textureMode);
Writer.Write("textureScale");
WriteValue(Value.textureScale);
Writer.Write("time");
WriteValue(Value.time);
Writer.Write("widthCurve");
WriteValue(Value.widthCurve);
Writer.Write("widthMultiplier");
WriteValue(Value.widthMultiplier);
}

private void WriteProperties(UnityEngine.U2D.SpriteShapeRenderer Value) {
Writer.Write(28);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("color");
WriteValue(Value.color);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("maskInteraction");
WriteValue(Value.maskInteraction);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
}

private void WriteProperties(UnityEngine.UIElements.UIRenderer Value) {
Writer.Write(26);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
}

private void WriteProperties(UnityEngine.VFX.VFXRenderer Value) {
Writer.Write(26);
Writer.Write("allowOcclusionWhenDynamic");
WriteValue(Value.allowOcclusionWhenDynamic);
Writer.Write("enabled");
WriteValue(Value.enabled);
Writer.Write("forceMeshLod");
WriteValue(Value.forceMeshLod);
Writer.Write("forceRenderingOff");
WriteValue(Value.forceRenderingOff);
Writer.Write("lightProbeProxyVolumeOverride");
WriteValue(Value.lightProbeProxyVolumeOverride);
Writer.Write("lightProbeUsage");
WriteValue(Value.lightProbeUsage);
Writer.Write("lightmapIndex");
WriteValue(Value.lightmapIndex);
Writer.Write("lightmapScaleOffset");
WriteValue(Value.lightmapScaleOffset);
Writer.Write("localBounds");
WriteValue(Value.localBounds);
Writer.Write("meshLodSelectionBias");
WriteValue(Value.meshLodSelectionBias);
Writer.Write("motionVectorGenerationMode");
WriteValue(Value.motionVectorGenerationMode);
Writer.Write("probeAnchor");
WriteValue(Value.probeAnchor);
Writer.Write("rayTracingAccelerationStructureBuildFlags");
WriteValue(Value.rayTracingAccelerationStructureBuildFlags);
Writer.Write("rayTracingAccelerationStructureBuildFlagsOverride");
WriteValue(Value.rayTracingAccelerationStructureBuildFlagsOverride);
Writer.Write("rayTracingMode");
WriteValue(Value.rayTracingMode);
Writer.Write("realtimeLightmapIndex");
WriteValue(Value.realtimeLightmapIndex);
Writer.Write("realtimeLightmapScaleOffset");
WriteValue(Value.realtimeLightmapScaleOffset);
Writer.Write("receiveShadows");
WriteValue(Value.receiveShadows);
Writer.Write("reflectionProbeUsage");
WriteValue(Value.reflectionProbeUsage);
Writer.Write("rendererPriority");
WriteValue(Value.rendererPriority);
Writer.Write("renderingLayerMask");
WriteValue(Value.renderingLayerMask);
Writer.Write("shadowCastingMode");
WriteValue(Value.shadowCastingMode);
Writer.Write("sortingLayerID");
WriteValue(Value.sortingLayerID);
Writer.Write("sortingLayerName");
WriteValue(Value.sortingLayerName);
Writer.Write("sortingOrder");
WriteValue(Value.sortingOrder);
Writer.Write("staticShadowCaster");
WriteValue(Value.staticShadowCaster);
}

private bool TryWriteValueMembers(object Value) {
switch(Value) {
case UnityEngine.Flare.FlareElement Element: WriteMembers(Element); return true;
case LayerMask Mask: WriteMembers(Mask); return true;
case ParticleSystem.Burst Burst: WriteMembers(Burst); return true;
case ParticleSystem.MinMaxCurve Curve: WriteMembers(Curve); return true;
case ParticleSystem.MinMaxGradient Gradient: WriteMembers(Gradient); return true;
case UnityEngine.Rendering.SubMeshDescriptor SubMesh: WriteMembers(SubMesh); return true;
case UnityEngine.Rendering.VertexAttributeDescriptor Attribute: WriteMembers(Attribute); return true;
default: return false;
}
}

private void WriteMembers(UnityEngine.Flare.FlareElement Value) {
Writer.Write(8);
Writer.Write("color");
WriteValue(Value.color);
Writer.Write("fade");
WriteValue(Value.fade);
Writer.Write("imageIndex");
WriteValue(Value.imageIndex);
Writer.Write("position");
WriteValue(Value.position);
Writer.Write("rotate");
WriteValue(Value.rotate);
Writer.Write("size");
WriteValue(Value.size);
Writer.Write("useLightColor");
WriteValue(Value.useLightColor);
Writer.Write("zoom");
WriteValue(Value.zoom);
Writer.Write(0);
}

private void WriteMembers(LayerMask Value) {
Writer.Write(0);
Writer.Write(1);
Writer.Write("value");
WriteValue(Value.value);
}

private void WriteMembers(ParticleSystem.Burst Value) {
Writer.Write(0);
Writer.Write(7);
Writer.Write("count");
WriteValue(Value.count);
Writer.Write("cycleCount");
WriteValue(Value.cycleCount);
Writer.Write("maxCount");
WriteValue(Value.maxCount);
Writer.Write("minCount");
WriteValue(Value.minCount);
Writer.Write("probability");
WriteValue(Value.probability);
Writer.Write("repeatInterval");
WriteValue(Value.repeatInterval);
Writer.Write("time");
WriteValue(Value.time);
}

private void WriteMembers(UnityEngine.Rendering.SubMeshDescriptor Value) {
Writer.Write(0);
Writer.Write(7);
Writer.Write("baseVertex");
WriteValue(Value.baseVertex);
Writer.Write("bounds");
WriteValue(Value.bounds);
Writer.Write("firstVertex");
WriteValue(Value.firstVertex);
Writer.Write("indexCount");
WriteValue(Value.indexCount);
Writer.Write("indexStart");
WriteValue(Value.indexStart);
Writer.Write("topology");
WriteValue(Value.topology);
Writer.Write("vertexCount");
WriteValue(Value.vertexCount);
}

private void WriteMembers(UnityEngine.Rendering.VertexAttributeDescriptor Value) {
Writer.Write(0);
Writer.Write(4);
Writer.Write("attribute");
WriteValue(Value.attribute);
Writer.Write("dimension");
WriteValue(Value.dimension);
Writer.Write("format");
WriteValue(Value.format);
Writer.Write("stream");
WriteValue(Value.stream);
}
}}
