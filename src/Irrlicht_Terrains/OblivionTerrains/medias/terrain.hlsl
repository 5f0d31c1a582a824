// Terrain: grass, rock and snow blended by height, with a detail map, fading to the fog by distance.
float4x4 mWorldViewProj;
float4x4 mWorld;
float3 cameraPos;
float TerrainHeight;
float FogDistance;

sampler2D grassMap : register(s0);
sampler2D rockMap : register(s1);
sampler2D snowMap : register(s2);
sampler2D detailMap : register(s3);

struct VS_OUTPUT
{
    float4 Position : POSITION;
    float2 TexCoord : TEXCOORD0;
    float Height : TEXCOORD1;
    float Fog : TEXCOORD2;
};

VS_OUTPUT vertexMain(float4 position : POSITION, float2 texCoord : TEXCOORD0)
{
    VS_OUTPUT output;
    output.Position = mul(position, mWorldViewProj);
    output.TexCoord = texCoord;
    output.Height = position.y / TerrainHeight;
    output.Fog = saturate(distance(mul(position, mWorld).xyz, cameraPos) / FogDistance);
    return output;
}

float4 pixelMain(VS_OUTPUT input) : COLOR0
{
    float2 uv = input.TexCoord * 32;
    float4 color = lerp(tex2D(grassMap, uv), tex2D(rockMap, uv), saturate(input.Height * 3 - 1));
    color = lerp(color, tex2D(snowMap, uv), saturate(input.Height * 3 - 2));
    color *= tex2D(detailMap, uv * 4) * 2;
    return lerp(color, float4(0.5, 0.5, 0.5, 1), input.Fog);
}
