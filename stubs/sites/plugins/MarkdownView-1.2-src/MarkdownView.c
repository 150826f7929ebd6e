/* MarkdownView 1.2: stand-in source file. */
int ListGetDetectString(char *s, int n) { return 0; }
