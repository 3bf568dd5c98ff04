plugins['LogAdd'] = { main: '{{{maintemplate}}}' };
