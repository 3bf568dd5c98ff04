plugins['FileLog'] = { main: '{{{maintemplate}}}' };
