Shader "Hidden/BicubicSampling"
{
    Properties
    {
        _MainTex ("Texture", 2D) = "white" {}
    }

    CGINCLUDE
    #include "UnityCG.cginc"

    sampler2D _MainTex;
    float4 _MainTex_TexelSize;

    struct v2f
    {
        float4 pos : SV_POSITION;
        float2 uv : TEXCOORD0;
    };

    // The full-screen mesh is already in clip space.
    v2f vert(float4 vertex : POSITION, float2 uv : TEXCOORD0)
    {
        v2f o;
        o.pos = float4(vertex.xy, 0.0, 1.0);
        o.uv = uv;
        return o;
    }

    // Cubic B-spline weights, folded into four bilinear taps.
    float4 fragBicubic(v2f i) : SV_Target
    {
        float2 texel = i.uv * _MainTex_TexelSize.zw - 0.5;
        float2 f = frac(texel);
        texel -= f;

        float2 w0 = (1.0 - f) * (1.0 - f) * (1.0 - f) / 6.0;
        float2 w1 = (4.0 - 6.0 * f * f + 3.0 * f * f * f) / 6.0;
        float2 w3 = f * f * f / 6.0;
        float2 w2 = 1.0 - w0 - w1 - w3;

        float2 s0 = w0 + w1;
        float2 s1 = w2 + w3;
        float2 t0 = (texel - 0.5 + w1 / s0) * _MainTex_TexelSize.xy;
        float2 t1 = (texel + 1.5 + w3 / s1) * _MainTex_TexelSize.xy;

        return s0.y * (s0.x * tex2D(_MainTex, float2(t0.x, t0.y)) + s1.x * tex2D(_MainTex, float2(t1.x, t0.y)))
             + s1.y * (s0.x * tex2D(_MainTex, float2(t0.x, t1.y)) + s1.x * tex2D(_MainTex, float2(t1.x, t1.y)));
    }

    float4 fragCopy(v2f i) : SV_Target
    {
        return tex2D(_MainTex, i.uv);
    }
    ENDCG

    SubShader
    {
        Cull Off ZWrite Off ZTest Always

        // Pass 0: resample _MainTex into the target.
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment fragBicubic
            ENDCG
        }

        // Pass 1: draw _MainTex as it is.
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment fragCopy
            ENDCG
        }
    }
}
