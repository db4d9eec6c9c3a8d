/* Stand-in for uxtheme.dll's SetWindowTheme, for Mono on Linux: Mono's controls draw themselves, so it only reports success. */
int SetWindowTheme(void *hwnd, const void *app, const void *idList) { return 0; }
