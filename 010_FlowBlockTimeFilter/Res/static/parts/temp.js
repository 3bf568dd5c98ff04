plugins['TimeFilter'] = { main: '{{{maintemplate}}}' };
