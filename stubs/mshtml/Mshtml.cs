// Stand-in for the mshtml interop interfaces (see README).
