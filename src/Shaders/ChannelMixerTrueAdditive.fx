// Blends up to four channel images (ChannelMixerEffect, true additive, target ps_2_0).
// Registers as in ChannelMixer.fx: s0 to s3 Input to Input4; c0 NumInputs, c5 to c8 Opacity1 to
// Opacity4. Every input adds its light scaled by its opacity, whatever its Additive flag. The
// result is opaque, and a sum brighter than white is scaled down as a whole, keeping its hue,
// instead of being clipped per channel.

sampler2D Input : register(s0);
sampler2D Input2 : register(s1);
sampler2D Input3 : register(s2);
sampler2D Input4 : register(s3);

float NumInputs : register(c0);
float Opacity1 : register(c5);
float Opacity2 : register(c6);
float Opacity3 : register(c7);
float Opacity4 : register(c8);

float3 Weighted(float4 color, float opacity, float index)
{
	return color.rgb * ((index < NumInputs) ? opacity : 0.0);
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
	float3 sum = Weighted(tex2D(Input, uv), Opacity1, 0.5)
		+ Weighted(tex2D(Input2, uv), Opacity2, 1.5)
		+ Weighted(tex2D(Input3, uv), Opacity3, 2.5)
		+ Weighted(tex2D(Input4, uv), Opacity4, 3.5);
	float brightest = max(1.0, max(sum.r, max(sum.g, sum.b)));
	return float4(sum / brightest, 1.0);
}
