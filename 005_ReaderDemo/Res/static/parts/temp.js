plugins['Demo'] = { main: '{{{maintemplate}}}' };
