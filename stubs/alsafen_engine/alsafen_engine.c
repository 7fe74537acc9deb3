/* Plain stand-in of the native engine alsafen_engine: NOT the real engine. */
int nd_api_version(void) { return 97; }
