plugins['ClouCL7206C8'] = { main: '{{{maintemplate}}}' };
