// IxviBex: vendored engine fogandlight.fsh
// Placeholder for the game's include "fogandlight.fsh" as IxviBex ships it: the uniforms the mod's features set through it; no effect code.
uniform float wf_Intensity;
uniform float wf_Density;
uniform float wf_FadeStart;
uniform float wf_FallOff;
uniform float wf_SunScatterExp;
uniform float wf_Saturation;
uniform float wf_SunAz;
uniform vec3 wf_ColSun;
uniform vec3 wf_ColOpp;
