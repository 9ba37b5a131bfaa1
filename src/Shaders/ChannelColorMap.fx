// Draws the pixels of one intensity band in a colour (ChannelColorMapEffect, target ps_2_0).
// Registers follow the effect's dependency properties: s0 Input; c0 Color, c1 PixelMin,
// c2 PixelMax, c3 IsSolid. Pixels whose intensity (0 to 1) lies in PixelMin..PixelMax are drawn
// in Color, flat when IsSolid is 1 and scaled by their intensity otherwise; all others are
// transparent.

sampler2D Input : register(s0);

float4 Color : register(c0);
float PixelMin : register(c1);
float PixelMax : register(c2);
float IsSolid : register(c3);

float4 main(float2 uv : TEXCOORD) : COLOR
{
	float4 pixel = tex2D(Input, uv);
	float intensity = dot(pixel.rgb, float3(0.299, 0.587, 0.114));
	float alpha = (intensity >= PixelMin && intensity <= PixelMax) ? Color.a : 0.0;
	float3 rgb = Color.rgb * lerp(intensity, 1.0, IsSolid);
	// WPF expects premultiplied colour.
	return float4(rgb * alpha, alpha);
}
