plugins['ObbeRen'] = { main: '{{{maintemplate}}}' };
