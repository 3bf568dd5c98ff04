plugins['ClouCL7206C2'] = { main: '{{{maintemplate}}}' };
