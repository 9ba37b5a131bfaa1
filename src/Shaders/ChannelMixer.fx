// Blends up to four channel images (ChannelMixerEffect, standard, target ps_2_0).
// Registers follow the effect's dependency properties: s0 to s3 Input to Input4; c0 NumInputs,
// c1 to c4 Additive1 to Additive4, c5 to c8 Opacity1 to Opacity4.
// Inputs are layered in order, the first at the bottom: an additive input adds its light to the
// layers below, any other input is drawn over them with its opacity. Inputs past NumInputs are
// left out, since unset samplers default to the effect's own input.

sampler2D Input : register(s0);
sampler2D Input2 : register(s1);
sampler2D Input3 : register(s2);
sampler2D Input4 : register(s3);

float NumInputs : register(c0);
float Additive1 : register(c1);
float Additive2 : register(c2);
float Additive3 : register(c3);
float Additive4 : register(c4);
float Opacity1 : register(c5);
float Opacity2 : register(c6);
float Opacity3 : register(c7);
float Opacity4 : register(c8);

// Colours are premultiplied, so "over" is color + result * (1 - color.a).
float4 Blend(float4 result, float4 color, float additive, float opacity, float index)
{
	color *= (index < NumInputs) ? opacity : 0.0;
	return lerp(color + result * (1.0 - color.a), result + color, additive);
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
	float4 result = 0.0;
	result = Blend(result, tex2D(Input, uv), Additive1, Opacity1, 0.5);
	result = Blend(result, tex2D(Input2, uv), Additive2, Opacity2, 1.5);
	result = Blend(result, tex2D(Input3, uv), Additive3, Opacity3, 2.5);
	result = Blend(result, tex2D(Input4, uv), Additive4, Opacity4, 3.5);
	return saturate(result);
}
