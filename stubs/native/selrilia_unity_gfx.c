/* Stand-in for selrilia_unity_gfx, the wrapper that hands the player's graphics interfaces to the
 * streaming plugin. There is no graphics device here, so it hands out none. */
void *selrilia_gfx_get_unity_interfaces(void) { return 0; }
